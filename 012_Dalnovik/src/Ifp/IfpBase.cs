using System;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using Dalnovik.Diagnostics;
using Dalnovik.Net;
using Microsoft.Win32;

namespace Dalnovik.Ifp
{
  /// <summary>
  /// A superclass which contains things to be shared between the extension, the client and the server.
  /// It is not intended for ordinary usage.
  /// </summary>
  public class IfpBase
  {
    /// <summary>
    /// Identifier that is used in the file extension of IFP packages.
    /// </summary>
    internal const string IfpFileExt = "IFP";

    /// <summary>
    /// The name that is used when the IFP directory is shared.
    /// </summary>
    internal const string IfpShare = "IFPDATA";

    /// <summary>
    /// Format of the SCP name.
    /// </summary>
    internal const string ScpNameFormat = "Caltafen_{0}";
    

    /// <summary>
    /// Send packet to another IFP directory, used when routing...
    /// </summary>
    /// <param name="destination">this is the server that will receive it</param>
    /// <param name="file">filename in the In directory</param>
    internal static void SendPackage(string destination, string file)
    {
      // Loads the package from disk and forwards it unchanged, so the Sender and Id in the file
      // decide the name it gets on the destination share.
      Tracer.LogEntrance(destination, file);

      XmlDocument xmlDoc = new XmlDocument();
      // A null resolver keeps Load from fetching external DTDs or entities named in the package.
      xmlDoc.XmlResolver = null;
      xmlDoc.Load(file);

      SendPackage(destination, xmlDoc);
      
      Tracer.LogExit();
    }


    /// <summary>
    /// Sends the package.
    /// </summary>
    /// <param name="destination">The destination.</param>
    /// <param name="xmlDoc">The XML doc.</param>
    /// <exception cref="T:System.IO.DirectoryNotFoundException">When destination IFPDATA directory not found.</exception>
    internal static void SendPackage(string destination, XmlDocument xmlDoc)
    {
      Tracer.LogEntrance(destination, xmlDoc);

      string id = xmlDoc.SelectSingleNode("//Id").InnerText;
      string ext = xmlDoc.SelectSingleNode("//Extension").InnerText;
      string sender = xmlDoc.SelectSingleNode("//Sender").InnerText;

      // Id and extension become path segments below, so a slash, backslash, "." or ".." would
      // place the file outside the extension's directory on the share.
      if (id.IndexOfAny(new char[] { '\\', '/' }) >= 0 || ext.IndexOfAny(new char[] { '\\', '/' }) >= 0 || ext == ".." || ext == ".")
      {
        throw new ArgumentException("Package id or extension is not a valid name");
      }

      // For example, destination "SRV1" and extension "{guid}" give \\SRV1\IFPDATA\{guid}.
      string serverDirectory = string.Format(@"\\{0}\{1}\{2}", destination, IfpShare, ext);

      if (!Directory.Exists(serverDirectory))
      {
        throw new DirectoryNotFoundException("Network path not found (" + serverDirectory.ToUpper() + ")");
      }

      // Backslash (\) and slash (/) are not allowed in a filename, convert them into an at sign (@)
      sender = sender.Replace(@"\", "@").Replace("/", "@");

      // The file is written without the .IFP suffix and renamed afterwards. The server watcher
      // only matches "*.IFP", so a half-written file is never picked up. For example, sender
      // "DOMAIN@SERVER1" and id "0123" give "DOMAIN@SERVER1 0123", then "DOMAIN@SERVER1 0123.IFP".
      string filename = string.Format(@"{0}\{1} {2}", serverDirectory, sender, id);
      xmlDoc.Save(filename);
      string newFilename = string.Format(@"{0}\{1} {2}.{3}", serverDirectory, sender, id, IfpFileExt);
      if (Tracer.Enabled)
      {
        Tracer.Log(string.Format(CultureInfo.InvariantCulture, "Create file {0}", newFilename));
      }

      // File.Move throws if a package with the same sender and id is already waiting there.
      File.Move(filename, newFilename);

      Tracer.LogExit();
    }


    /// <summary>
    /// Compresses the specified data.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns></returns>
    internal static byte[] Compress(byte[] data)
    {
      Tracer.LogEntrance(data);

      MemoryStream ms = new MemoryStream();
      // leaveOpen is true so closing the gzip stream leaves ms readable. The gzip stream must be
      // closed before ToArray so its final block and trailer are written.
      GZipStream s = new GZipStream(ms, CompressionMode.Compress, true);
      s.Write(data, 0, data.Length);
      s.Close();

      ms.Close();

      // MemoryStream.ToArray still works after Close.
      byte[] result = ms.ToArray();

      Tracer.LogExit(result);

      return result;
    }


    /// <summary>
    /// Decompresses the specified data.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns></returns>
    internal static byte[] Decompress(byte[] data)
    {
      Tracer.LogEntrance(data);

      // Reads in 10 KB chunks until Read returns 0. Input that is not gzip data throws instead of
      // returning partial output.
      byte[] buffer = new byte[10240];
      int read;
      MemoryStream outStream = new MemoryStream();
      MemoryStream ms = new MemoryStream();
      ms.Write(data, 0, data.Length);
      ms.Seek(0, SeekOrigin.Begin);

      GZipStream s = new GZipStream(ms, CompressionMode.Decompress, true);
      while ((read = s.Read(buffer, 0, buffer.Length)) != 0)
      {
        outStream.Write(buffer, 0, read);
      }

      s.Close();
      ms.Close();

      outStream.Close();

      byte[] result = outStream.ToArray();

      Tracer.LogExit(result);

      return result;
    }


    /// <summary>
    /// Signs the whole document with an enveloped signature and appends it as the last child of the
    /// root. The certificate travels inside KeyInfo, so VerifyXmlSignature can check it without a
    /// local certificate store.
    /// </summary>
    internal static void SignXml(XmlDocument xmlDoc, X509Certificate2 certificate)
    {
      Tracer.LogEntrance(xmlDoc, certificate);

      if (xmlDoc == null) throw new ArgumentNullException("xmlDoc");
      if (certificate == null) throw new ArgumentNullException("certificate");

      // Create a new signed XML
      SignedXml signedXml = new SignedXml(xmlDoc);

      // Set the certificates private key to be the signing key
      signedXml.SigningKey = certificate.PrivateKey;

      // Reference the whole document
      Reference reference = new Reference();
      reference.Uri = "";

      // The Signature element is inserted inside the signed document, so the enveloped transform
      // must exclude it from the digest or verification would always fail.
      XmlDsigEnvelopedSignatureTransform transform = new XmlDsigEnvelopedSignatureTransform();
      reference.AddTransform(transform);

      signedXml.AddReference(reference);

      // Get our certificate info for inclusion in the signature block.
      KeyInfo keyInfo = new KeyInfo();
      keyInfo.AddClause(new KeyInfoX509Data(certificate));
      signedXml.KeyInfo = keyInfo;

      // Generate the signed XML.
      signedXml.ComputeSignature();

      // Append the computed signature to the document element.
      XmlElement sig = signedXml.GetXml();
      // GetXml returns an element owned by another document, and ImportNode makes it insertable
      // into xmlDoc.
      xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(sig, true));

      Tracer.LogExit();
    }


    /// <summary>
    /// A document without a Signature element returns unchanged. Otherwise only the first Signature
    /// element is checked, and on success it is removed.
    /// </summary>
    internal static void VerifyXmlSignature(XmlDocument xmlDoc)
    {
      Tracer.LogEntrance(xmlDoc);

      if (xmlDoc == null)
      {
        ArgumentNullException ex = new ArgumentNullException("xmlDoc");
        Tracer.LogExit(ex);
        throw ex;
      }

      XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

      if (nodeList.Count > 0)
      {
        Tracer.Log("Signature found in XmlDocument");

        SignedXml signedXml = new SignedXml(xmlDoc);
        XmlElement signatureElement = (XmlElement)nodeList[0];

        // Load the signature node.
        signedXml.LoadXml(signatureElement);

        // Extract the certificate signed within the XML
        X509Certificate2 certificate = GetSignatureCertificte(signatureElement);
        Tracer.Log("XmlDocument is signed by {0}", certificate.Subject);

        // A policy value of 0 checks the signature against the embedded certificate only. Any
        // other value, or no value at all, also validates the certificate chain.
        int verifySignatureOnly = (int)ReadComputerRegistryPolicy(@"DalnoVik\Ifp2", "verifySignatureOnly", 1);
        bool verifyChain = true;
        if (verifySignatureOnly == 0)
        {
          verifyChain = false;
        }

        bool result = signedXml.CheckSignature(certificate, verifyChain);
        if (!result)
        {
          if (verifyChain)
          {
            Exception ex = new Exception("The signature was not verified");
            Tracer.LogExit(ex);
            throw ex;
          }
          else
          {
            Exception ex = new Exception(string.Format(CultureInfo.InvariantCulture, "The signature was not verified. Certificate {0} ({1})", certificate.Subject, certificate.SerialNumber));
            Tracer.LogExit(ex);
            throw ex;
          }
        }

        // Removal follows a successful check, so deserialization sees only package content. This
        // assumes the signature is a direct child of the root, as SignXml places it.
        xmlDoc.DocumentElement.RemoveChild(signatureElement);
      }

      Tracer.LogExit();
    }


    /// <summary>
    /// Reads the computer registry policy.
    /// </summary>
    /// <param name="keyPath">The key path.</param>
    /// <param name="valueName">Name of the value.</param>
    /// <param name="defaultValue">The value returned when nothing is found.</param>
    /// <returns></returns>
    public static object ReadComputerRegistryPolicy(string keyPath, string valueName, object defaultValue)
    {
      // Lookup order is HKLM\Software\Policies\keyPath, then HKLM\Software\keyPath, then
      // defaultValue, so a policy value overrides a plain setting.
      object val = null;
      RegistryKey rk = Registry.LocalMachine;
      RegistryKey subKey = rk.OpenSubKey(@"Software\Policies\" + keyPath, false);
      if (subKey != null)
      {
        try
        {
          val = subKey.GetValue(valueName);
        }
        finally
        {
          subKey.Close();
          rk.Close();
        }
      }
      if (val == null)
      {
        rk = Registry.LocalMachine;
        subKey = rk.OpenSubKey(@"Software\" + keyPath);
        if (subKey != null)
        {
          try
          {
            val = subKey.GetValue(valueName, defaultValue);
          }
          finally
          {
            subKey.Close();
            rk.Close();
          }
        }
      }

      if (val == null)
      {
        return defaultValue;
      }
      else
      {
        return val;
      }
    }
    
    /// <summary>
    /// Takes the first embedded X509Certificate. If there is none, node is null and the InnerText
    /// access throws.
    /// </summary>
    static X509Certificate2 GetSignatureCertificte(XmlElement signatureElement)
    {
      Tracer.LogEntrance(signatureElement);

      XmlNodeList nodeList = signatureElement.GetElementsByTagName("X509Certificate");
      XmlNode node = nodeList[0];
      X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(node.InnerText));

      Tracer.LogExit(certificate);

      return certificate;
    }


    public static string GetScpName(Guid extensionGuid)
    {
      Tracer.LogEntrance(extensionGuid);

      // For example, a GUID 12345678-9abc-def0-1234-56789abcdef0 gives
      // "Caltafen_12345678-9ABC-DEF0-1234-56789ABCDEF0".
      string str = string.Format(CultureInfo.InvariantCulture, ScpNameFormat, extensionGuid.ToString("D").ToUpper());

      Tracer.LogExit(str);

      return str;
    }
  }
}
