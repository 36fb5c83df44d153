using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Security.Principal;
using System.Net;
using System.Globalization;
using Dalnovik.Diagnostics;

namespace Dalnovik.Ifp
{
  /// <summary>
  /// Class model of an IFP packet that is exchanged between client and server by the Lower Layer Protocol.
  /// </summary>
  public class IfpPackage
  {
    #region private fields

    /// <summary>
    /// Packet and Header are structs held in a field, so the setters below modify them in place. If
    /// _packet became a property, those nested assignments would not compile.
    /// </summary>
    private Packet _packet;

    #endregion


    #region public properties

    /// <summary>
    /// Gets or sets the unique id of the packet
    /// <para>Legal values:</para>
    /// <list type="table">
    /// <listheader><term> Name </term><description> Definition </description> </listheader>
    /// <item><term>GUID</term><description>A GUID that uniquely identifies the IFP packet.</description></item>
    /// </list>
    /// </summary>
    /// <value>The id.</value>
    public string Id
    {
      // Used as part of the file name on the share, so SendPackage rejects slashes and backslashes
      // here.
      get { return _packet.header.id; }
      set { _packet.header.id = value; }
    }


    /// <summary>
    /// Gets or sets the GP extension GUID (should be enclosed in curly braces and in lower-case letters).
    /// <para>legal values:</para>
    /// <para><list type="table"><listheader><term> Name </term><description> Definition </description> </listheader>
    /// <item><term>GUID</term><description>A GUID that uniquely identifies the GP extension for which this packet is destined.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    /// <value>The extension.</value>
    public string Extension
    {
      // Used as the directory name under the share, so SendPackage rejects slashes, backslashes,
      // "." and "..".
      get { return _packet.header.extension; }
      set { _packet.header.extension = value; }
    }


    /// <summary>
    /// Gets or sets the local date and time when the packet was created.
    /// <para>Legal values:</para>
    /// <para><list type="table"><listheader><term> Name </term><description> Definition </description> </listheader>
    /// <item><term>Local time</term><description> This value MUST be in format: h:mm:ss date/month/year where h is the hour in
    /// 12-hour clock or hh is the hour in 12-hour clock zero prefixed, mm is zero prefixed minute, ss is zero prefixed
    /// second, date is zero prefixed date and month is zero prefixed month.</description></item></list></para>
    /// </summary>
    /// <value>The created time.</value>
    public string CreatedTime
    {
      get { return _packet.header.createdTime; }
      set { _packet.header.createdTime = value; }
    }


    /// <summary>
    /// Gets or sets the unique name of the computer that sent the packet.
    /// <para>Legal values:</para>
    /// <para><list type="table"><listheader><term> Name </term><description> Definition </description> </listheader>
    /// <item><term>Sender</term><description> This value MUST be a string that uniquely identifies the sender. The first part specifies
    /// the domain name and the second specifies the computer name. It is housed within the IFP packet in uppercase letters. The file is stored in the directory as a concatenation of the sender and the packet id, separated by a space.</description></item>
    /// <item><term>DOMAIN\SERVER1</term><description> For example, if the <see cref="Sender"/> is
    /// DOMAIN\SERVER1 and the value of <see cref="Id"/> is 0123 then the file name is "DOMAIN@SERVER1 0123.IFP".<br />
    /// Backslash (\) is not allowed in a filename, when the packet is sent any backslash is replaced with
    /// an at sign (@) and ".IFP" is added.</description></item>
    /// </list></para>
    /// </summary>
    /// <value>The sender.</value>
    public string Sender
    {
      get { return _packet.header.sender; }
      set { _packet.header.sender = value; }
    }


    /// <summary>
    /// Gets or sets the package priority.
    /// <para>Legal values:</para>
    /// <para><list type="table"><listheader><term> Name </term><description> Definition </description> </listheader>
    /// <item><term>Lowest</term><description>Level 0</description></item>
    /// <item><term>Low</term><description>Level 1</description></item>
    /// <item><term>Normal</term><description>Level 2</description></item>
    /// <item><term>High</term><description>Level 3</description></item>
    /// <item><term>Highest</term><description>Level 4</description></item>
    /// </list></para>
    /// </summary>
    /// <value>The priority.</value>
    public PackagePriority Priority
    {
      get { return _packet.header.priority; }
      set { _packet.header.priority = value; }
    }


    /// <summary>
    /// Gets or sets a value indicating whether this packet is compressed.
    /// </summary>
    /// <value><c>true</c> if this instance is compressed; otherwise, <c>false</c>.</value>
    public bool IsCompressed
    {
      get { return _packet.header.isCompressed; }
      set { _packet.header.isCompressed = value; }
    }


    /// <summary>
    /// Gets or sets the character encoding of the encrypted data. Should normally be set to Unicode.
    /// <para>Legal values:</para>
    /// <para><list type="table"><listheader><term> Name </term><description> Definition </description> </listheader>
    /// <item><term>Unicode</term>
    /// <description>Unicode encoding</description></item>
    /// <item><term>Media Type</term>
    /// <description>A string representation of a NET Framework Encoding.WebName value (see the <see href="http://msdn.microsoft.com/en-us/library/system.text.encoding.WebName.aspx">MSDN article</see> for a list of fully supported values)</description></item>
    /// </list>
    /// </para>
    /// </summary>
    /// <value>The encoding.</value>
    public string Encoding
    {
      // A null value makes the receiver decode as Unicode. Any other name goes to
      // Encoding.GetEncoding, and an unknown name fails processing.
      get { return _packet.header.encoding; }
      set { _packet.header.encoding = value; }
    }


    /// <summary>
    /// Gets or sets the packet content, the data submitted to the Higher Layer Protocol.
    /// </summary>
    /// <value>The data.</value>
    public string Data
    {
      // Carries base64 text. The receiver decodes the base64, gunzips it if IsCompressed, then
      // applies Encoding.
      get { return _packet.data; }
      set { _packet.data = value; }
    }

    #endregion


    #region public methods and constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="IfpPackage"/> class.
    /// Used by packages that are received.
    /// </summary>
    public IfpPackage()
    {
      // XmlSerializer also calls this constructor on Deserialize, so the generated values below
      // survive only where the XML lacks the matching element.
      Tracer.LogEntrance();

      _packet.header.id = Guid.NewGuid().ToString();
      // Under LocalSystem the sender is the host's DNS name, otherwise the account name such as
      // DOMAIN\USER. Both are uppercased, and the backslash becomes '@' in SendPackage.
      _packet.header.sender = WindowsIdentity.GetCurrent().IsSystem
                                ? Dns.GetHostEntry(Dns.GetHostName()).HostName.ToUpper()
                                : WindowsIdentity.GetCurrent().Name.ToUpper();
      // Uses the current culture's short date and time formats, so the text differs between
      // machines with different settings.
      _packet.header.createdTime = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
      // Priority is never set here, so it keeps the enum's zero value, Lowest.
      _packet.header.encoding = null;

      Tracer.LogExit(string.Format(CultureInfo.InvariantCulture, "IfpPacket with id {0} created", _packet.header.id));
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="IfpPackage"/> class.
    /// </summary>
    /// <param name="data">The data.</param>
    public IfpPackage(string data) : this()
    {
      Tracer.LogEntrance();

      // this() has already run, so the package carries a fresh id, sender and time before the data
      // is attached.
      _packet.data = data;

      Tracer.LogExit(string.Format(CultureInfo.InvariantCulture, "IfpPacket with id {0} created", _packet.header.id));
    }


    /// <summary>
    /// Serializes the specified IFP package.
    /// </summary>
    /// <param name="ifpPackage">The IFP package.</param>
    /// <returns>An XML Document</returns>
    public static XmlDocument Serialize(IfpPackage ifpPackage)
    {
      Tracer.LogEntrance();

      StringWriter stringWriter = new StringWriter();

      // The XML elements are named after the public properties (Id, Extension, Sender...).
      // SendPackage looks these names up with "//Id" and similar, so renaming a property breaks
      // routing.
      XmlSerializer serializer = new XmlSerializer(typeof(IfpPackage));
      serializer.Serialize(stringWriter, ifpPackage);
      stringWriter.Close();

      XmlDocument xmlDocument = new XmlDocument();
      xmlDocument.LoadXml(stringWriter.ToString());

      Tracer.LogExit();
      return xmlDocument;
    }


    /// <summary>
    /// Deserializes the specified XML doc and return an IfpPackage object.
    /// </summary>
    /// <param name="xmlDoc">The XML doc.</param>
    /// <returns></returns>
    public static IfpPackage Deserialize(XmlDocument xmlDoc)
    {
      Tracer.LogEntrance();

      // Reads InnerXml, so the signature must already be removed or it reaches the serializer.
      StringReader stringReader = new StringReader(xmlDoc.InnerXml);
      XmlSerializer serializer = new XmlSerializer(typeof(IfpPackage));
      IfpPackage result = (IfpPackage)serializer.Deserialize(stringReader);
      stringReader.Close();

      Tracer.LogExit();

      return result;
    }

    #endregion


    #region structs and enum

    private struct Packet
    {
      /// <summary>
      /// Gets or sets the packet header.
      /// </summary>
      /// <value>The header.</value>
      public Header header;

      /// <summary>
      /// Gets or sets the packet content, the data submitted to the Higher Layer Protocol.
      /// </summary>
      /// <value>The data.</value>
      public string data;
    }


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


    /// <summary>
    /// Defines the possible IFP priority leves
    /// </summary>
    public enum PackagePriority
    {
      /// <summary>
      /// Lowest priority
      /// </summary>
      Lowest = 0,

      /// <summary>
      /// Low priority
      /// </summary>
      Low = 1,

      /// <summary>
      /// Normal priority (Default setting)
      /// </summary>
      Normal = 2,

      /// <summary>
      /// High priority
      /// </summary>
      High = 3,

      /// <summary>
      /// Highest priority
      /// </summary>
      Highest = 4
    }
    #endregion
  }
}
