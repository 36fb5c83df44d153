/*
 * XmlHelper throws this when a required attribute is absent from an element and no default
 * applies. It records both the attribute name and the element name.
 */
#region

using System;
using System.Globalization;
using System.Runtime.Serialization;

#endregion

namespace Dalnovik.Xml
{
    [Serializable]
    public class XmlSerializationAttributeMissingException : Exception
    {
        #region Constructors

        protected XmlSerializationAttributeMissingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The message is formatted with the invariant culture and names the attribute before the
        /// element.
        /// </summary>
        public XmlSerializationAttributeMissingException(string elementName, string attributeName)
            : base(String.Format(CultureInfo.InvariantCulture, "Deserialization error. The required attribute '{0}' is missing from the element '{1}'", attributeName, elementName))
        {
            AttributeName = attributeName;
            ElementName = elementName;

        } 
        #endregion

        #region Properties

        public string AttributeName { get; set; }
        public string ElementName { get; set; }
        #endregion
    }
}
