#region

using System;
using System.Xml;

#endregion

namespace Dalnovik.Xml
{
    /// <summary>
    /// This class provides a generic base for objects that should be serializable to XML.
    /// </summary>
    [Serializable]
    public abstract class XmlSerializableObject 
    {
        /// <summary>
        /// When this is null or empty, ObjectName falls back to the runtime type name.
        /// </summary>
        private string objectName;

        #region Constructor

        /// <summary>
        /// The default constructor to this class.
        /// </summary>
        protected XmlSerializableObject()
            : base() 
        {

        }

        /// <summary>
        /// Initializes this class by deserializing the contents of the element.
        /// </summary>
        /// <param name="element">The element from which the contents should be deserialized.</param>
        protected XmlSerializableObject(XmlElement element)
            : this()
        {
            // This calls a virtual method from a constructor, so an override runs before the
            // derived constructor body and its field initialisers do not yet apply.
            DeserializeFromXmlElement(element);
        }

        /// <summary>
        /// Initializes this class by deserializing the contents of the serialized XML object.
        /// </summary>
        protected XmlSerializableObject(string xmlString)
            : this()
        {
            var document = new XmlDocument();
            // Malformed XML throws XmlException here, before any member is set.
            document.LoadXml(xmlString);

            XmlElement element = document.DocumentElement;

            if (element != null) 
                DeserializeFromXmlElement(element);
        }

        #endregion


        #region Abstract and virtual methods

        /// <summary>
        /// Override this method in an inhereting class in order to serialize/deserialize its members using the 
        /// DalnoVik.Xml.XmlHelper class.
        /// </summary>
        /// <param name="xmlDocument">The document used to create the base element of this object.</param>
        /// <returns>
        /// An XmlElement that contains a serialized version of the members of this object.
        /// </returns>
        public virtual XmlElement SerializeToXmlElement(XmlDocument xmlDocument)
        {
            // The base writes only the named empty element; overrides add their members to it.
            XmlElement element = xmlDocument.CreateElement(ObjectName);
            return element;
        }

        public virtual XmlElement SerializeToXmlElement(XmlDocument xmlDocument, string objectName)
        {
            // Sets the name for this object from now on, not just for this call; later
            // serialisations reuse it.
            ObjectName = objectName;
            return SerializeToXmlElement(xmlDocument);
        }

        /// <summary>
        /// Override this method in an inhereting class in order to serialize/deserialize its members using the 
        /// DalnoVik.Xml.XmlHelper class.
        /// </summary>
        /// <param name="element">
        /// The Xml element containing the serialized representation of the members of this object.
        /// </param>
        public virtual void DeserializeFromXmlElement(XmlElement element)
        {
        }


        /// <summary>
        /// Reads in the contents of an XmlFile and deserializes the members.
        /// </summary>
        /// <param name="filePath">The path to the file.</param>
        public virtual void InitializeFromXmlFile(string filePath)
        {
            var document = new XmlDocument();
            document.Load(filePath);

            XmlElement element = document.DocumentElement;

            if (element != null) 
                DeserializeFromXmlElement(element);
        }

        /// <summary>
        /// Saves the serialized representation of the members of this class to a file.
        /// </summary>
        /// <param name="filePath">The path to the file.</param>
        public virtual void SaveToFile(string filePath)
        {
            var document = new XmlDocument();
            // The element must come from this same document, or AppendChild throws.
            XmlElement element = SerializeToXmlElement(document);
            document.AppendChild(element);
            document.Save(filePath);
        }

        /// <summary>
        /// Returns a serialized representation of the members of this class as an XML string.
        /// </summary>
        public string SerializeToXmlString()
        {
            var document = new XmlDocument();
            XmlElement element = SerializeToXmlElement(document);
            document.AppendChild(element);

            // OuterXml has no XML declaration, unlike the file written by Save.
            return document.OuterXml;
        }

        #endregion

        protected virtual string ObjectName
        {
            // The name is used as an XML element name, so it must be a valid XML name.
            get { return string.IsNullOrEmpty(objectName) ? GetType().Name : objectName; }
            set { objectName = value; }
        }
    }
}
