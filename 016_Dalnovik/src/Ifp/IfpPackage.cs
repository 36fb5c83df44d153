using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using Dalnovik.Diagnostics;

namespace Dalnovik.Ifp
{
    /// <summary>
    /// Represents an Ifp package.
    /// </summary>
    public class IfpPackage
    {
        /// <summary>
        /// Represents the priority level of the IFP package.
        /// </summary>
        public enum PackagePriority
        {
            /// <summary>
            /// Lowest priority.
            /// </summary>
            Lowest,

            /// <summary>
            /// Low priority.
            /// </summary>
            Low,

            /// <summary>
            /// Normal priority.
            /// </summary>
            Normal,

            /// <summary>
            /// High priority.
            /// </summary>
            High,

            /// <summary>
            /// Highest priority.
            /// </summary>
            Highest
        }

        /// <summary>
        /// A struct field, so it exists without explicit construction and the setters below can
        /// write straight into it.
        /// </summary>
        private Packet packet;

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpPackage"/> class.
        /// </summary>
        public IfpPackage()
        {
            Tracer.LogEntrance();

            // Every package gets a fresh id. Deserialization overwrites it through the Id setter.
            packet.header.id = Guid.NewGuid().ToString();

            // Under the SYSTEM account the sender is the machine's upper-cased DNS host name;
            // otherwise it is the upper-cased account name.
            if (WindowsIdentity.GetCurrent().IsSystem)
            {
                packet.header.sender = Dns.GetHostEntry(Dns.GetHostName()).HostName.ToUpper();
            }
            else
            {
                packet.header.sender = WindowsIdentity.GetCurrent().Name.ToUpper();
            }

            // Built from the local culture's short date and time formats, so the text depends on
            // the sender's regional settings and carries no seconds or time zone.
            packet.header.createdTime = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            // Null makes the server fall back to Unicode unless Encoding is set later.
            packet.header.encoding = null;

            Tracer.LogExit(String.Format(CultureInfo.InvariantCulture, "IfpPacket with id {0} created", packet.header.id));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpPackage"/> class.
        /// </summary>
        /// <param name="data">The extension feedback data.</param>
        public IfpPackage(string data) : this()
        {
            Tracer.LogEntrance();

            packet.data = data;

            Tracer.LogExit(String.Format(CultureInfo.InvariantCulture, "IfpPacket with id {0} created", packet.header.id));
        }

        /// <summary>
        /// Serializes the designated ifpPackage into an instance of the <see cref="XmlDocument"/> class.
        /// </summary>
        /// <param name="ifpPackage">The designated ifpPackage that should be serialized.</param>
        /// <returns>An instance of the <see cref="XmlDocument"/> representing the given <see cref="IfpPackage"/>.</returns>
        public static XmlDocument Serialize(IfpPackage ifpPackage)
        {
            Tracer.LogEntrance();

            var stringWriter = new StringWriter();
            var xmlSerializer = new XmlSerializer(typeof(IfpPackage));
            xmlSerializer.Serialize(stringWriter, ifpPackage);
            stringWriter.Close();

            var xmlDocument = new XmlDocument();
            // Reloading the serializer output into an XmlDocument lets the caller add a signature
            // element before sending.
            xmlDocument.LoadXml(stringWriter.ToString());

            Tracer.LogExit();
            return xmlDocument;
        }

        /// <summary>
        /// Deserializes the given <see cref="XmlDocument"/> into an instance of the <see cref="IfpPackage"/> class.
        /// </summary>
        /// <param name="xmlDoc">The <see cref="XmlDocument"/> that represents the serialized <see cref="IfpPackage"/>.</param>
        /// <returns>An deserialize instance of the <see cref="IfpPackage"/> class.</returns>
        public static IfpPackage Deserialize(XmlDocument xmlDoc)
        {
            Tracer.LogEntrance();

            // InnerXml rebuilds the text from the current document, so a signature element added
            // earlier is part of what gets deserialized.
            var stringReader = new StringReader(xmlDoc.InnerXml);
            var xmlSerializer = new XmlSerializer(typeof(IfpPackage));
            var ifpPackage = (IfpPackage)xmlSerializer.Deserialize(stringReader);
            stringReader.Close();

            Tracer.LogExit();
            return ifpPackage;
        }

        /// <summary>
        /// Gets or sets the unique identifier of the IFP package.
        /// </summary>
        /// <value>The unique identifier of the IFP package.</value>
        public string Id
        {
            get { return packet.header.id; }
            set { packet.header.id = value; }
        }

        /// <summary>
        /// Gets or sets the Group Policy Extension GUID.
        /// </summary>
        /// <value>The group policy extension guid.</value>
        public string Extension
        {
            get { return packet.header.extension; }
            set { packet.header.extension = value; }
        }

        /// <summary>
        /// Gets or sets the created time of the IFP package.
        /// </summary>
        /// <value>The created time of the IFP package.</value>
        public string CreatedTime
        {
            get { return packet.header.createdTime; }
            set { packet.header.createdTime = value; }
        }

        /// <summary>
        /// Gets or sets the sender of the IFP package.
        /// </summary>
        /// <value>The sender of the IFP package.</value>
        public string Sender
        {
            get { return packet.header.sender; }
            set { packet.header.sender = value; }
        }

        /// <summary>
        /// Gets or sets the priority level of the IFP package.
        /// </summary>
        /// <value>The priority level of the IFP package.</value>
        public PackagePriority Priority
        {
            get { return packet.header.priority; }
            set { packet.header.priority = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IfpPackage"/> is compressed.
        /// </summary>
        /// <value><value>true</value> when compression is used; otherwise <value>false</value>.</value>
        public bool IsCompressed
        {
            get { return packet.header.isCompressed; }
            set { packet.header.isCompressed = value; }
        }


        /// <summary>
        /// Gets or sets the name of the encoding that is used to encode the extension feedback data.
        /// </summary>
        /// <value>The name of the encoding.</value>
        public string Encoding
        {
            get { return packet.header.encoding; }
            set { packet.header.encoding = value; }
        }

        /// <summary>
        /// Gets or sets the extension feedback data.
        /// </summary>
        /// <value>The extension feedback data.</value>
        public string Data
        {
            get { return packet.data; }
            set { packet.data = value; }
        }

        /// <summary>
        /// Private nested types; XmlSerializer only sees the public properties of IfpPackage, not
        /// these fields.
        /// </summary>
        private struct Header
        {
            public string createdTime;
            public string encoding;
            public string extension;
            public string id;
            public bool isCompressed;
            public PackagePriority priority;
            public string sender;
        }

        private struct Packet
        {
            public string data;
            public Header header;
        }
    }
}
