#region

using System;
using System.Xml;
using Dalnovik.Xml;

#endregion

namespace Dalnovik.CaltafenPasswordReset.AdministrationEntities
{
    public abstract class XmlSerializableVersionedObject : XmlSerializableObject
    {
        private int _version;

        /// <summary>
        /// Read from the "SchemaVersion" attribute; zero when the attribute is absent.
        /// </summary>
        protected int DeserializedSchemaVersion;

        /// <summary>
        /// A null snapshot makes HasChanged always true, because AreSnapshotsIdentical needs two
        /// non-null elements.
        /// </summary>
        protected XmlElement SavedSnapShot;

        /// <summary>
        /// Returns the schema version of the XML file this class can deserialize.
        /// </summary>
        protected abstract int SchemaVersion { get; }

        /// <summary>
        /// Only new objects get a fresh id; the deserializing constructors take it from the "Id"
        /// attribute, or Guid.Empty.
        /// </summary>
        protected XmlSerializableVersionedObject()
        {
            Guid = Guid.NewGuid();
        }

        protected XmlSerializableVersionedObject(XmlElement element)
            : base(element)
        {
        }

        protected XmlSerializableVersionedObject(string xmlString)
            : base(xmlString)
        {
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version
        {
            get { return _version; }
            set { _version = value;}
        }

        public Guid Guid { get; protected set; }

        public static bool AreSnapshotsIdentical(XmlElement snapShot1, XmlElement snapShot2)
        {
            // Exact text comparison, so attribute order and whitespace count: the same data
            // written in another order counts as changed.
            return (snapShot1 != null && snapShot2 != null &&
                    String.Compare(snapShot1.OuterXml, snapShot2.OuterXml) == 0);
        }

        /// <summary>
        /// Returns an element representing the internal state of the object.
        /// </summary>
        /// <param name="xmlDocument">The document used to create the element.</param>
        /// <returns></returns>
        public override XmlElement SerializeToXmlElement(XmlDocument xmlDocument)
        {
            XmlElement element = base.SerializeToXmlElement(xmlDocument);

            // SchemaVersion is written from the current type, while DeserializedSchemaVersion
            // keeps what the file held.
            XmlHelper.SetInt(element, "SchemaVersion", SchemaVersion);
            XmlHelper.SetInt(element, "Version", _version);
            XmlHelper.SetGuid(element, "Id", Guid);

            return element;
        }

        /// <summary>
        /// Initializes the object to a given state, for example by initializing it from an Xml element.
        /// </summary>
        /// <param name="element">The element.</param>
        public override void DeserializeFromXmlElement(XmlElement element)
        {
            base.DeserializeFromXmlElement(element);

            if (element != null)
            {
                // This keeps the caller's element itself, not a copy, so later edits to that
                // element change the snapshot too.
                SavedSnapShot = element;
                DeserializedSchemaVersion = XmlHelper.GetInt(element, "SchemaVersion", 0);
                _version = XmlHelper.GetInt(element, "Version", 0);
                Guid = XmlHelper.GetGuid(element, "Id", Guid.Empty);
            }
        }


        /// <summary>
        /// Saves object to the filepath and updates the version number.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public override void SaveToFile(string filePath)
        {
            // The version is bumped before saving, so the file holds the new number and the
            // snapshot matches the saved state.
            UpdateVersionHistory();
            base.SaveToFile(filePath);
        }

        /// <summary>
        /// Reads the object from file and saves a snapshot of it.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public override void InitializeFromXmlFile(string filePath)
        {
            base.InitializeFromXmlFile(filePath);
            // The snapshot is taken again after loading, so it reflects the object's own
            // serialisation rather than the raw file element.
            SaveSnapshot();
        }

        /// <summary>
        /// Reverts the object to a from a snapshot.
        /// </summary>
        /// <param name="element">The element.</param>
        public void RevertToSnapshot(XmlElement element)
        {
            if (element != null)
            {
                // Reverting restores version and id as well, since they are part of the snapshot.
                DeserializeFromXmlElement(element);
            }
        }

        /// <summary>
        /// Reverts the object to a from the savedSnapshot.
        /// </summary>
        public virtual void RevertToSnapshot()
        {
            RevertToSnapshot(SavedSnapShot);
        }

        /// <summary>
        /// Increases the object's version.
        /// </summary>
        public void IncreaseVersion()
        {
            _version++;
        }

        /// <summary>
        /// Allocates the current snapshot to savedSnapshot
        /// </summary>
        public virtual void SaveSnapshot()
        {
            SavedSnapShot = GetSnapshot();
        }

        /// <summary>
        /// Returns a snapshot of the current object.
        /// </summary>
        /// <returns>
        /// Snapshot of the current object.
        /// </returns>
        public XmlElement GetSnapshot()
        {
            return SerializeToXmlElement(new XmlDocument());
        }

        /// <summary>
        /// Returns true if the current object does not equal the saved snapshot.
        /// </summary>
        /// <returns></returns>
        public bool HasChanged()
        {
            return HasChanged(SavedSnapShot);
        }

        /// <summary>
        /// Returns true if the snapshot does not equal the current snapshot.
        /// </summary>
        public bool HasChanged(XmlElement element)
        {
            // Comparison is against a fresh serialisation, so it includes the current Version;
            // changing only Version counts as a change.
            return (!AreSnapshotsIdentical(element, SerializeToXmlElement(new XmlDocument())));
        }

        /// <summary>
        /// Compares this object to the saved snapshot of the object. If it 
        /// has changed the version number is increased and a new snapshot is taken.
        /// </summary>
        public virtual void UpdateVersionHistory()
        {
            // If no snapshot was ever taken, this is always true, so the first save always
            // increases the version.
            if (HasChanged())
            {
                IncreaseVersion();
                SaveSnapshot();
            }
        }
    }
}
