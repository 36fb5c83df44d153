/*
 * Supplies static helpers for moving XML packages between machines: dropping a package into a
 * per-extension folder on a destination's share, gzip compression, enveloped XML signing and
 * checking, and reading machine-wide settings with a policy-first fallback. VerifyXmlSignature
 * reads its checking mode through ReadComputerRegistryPolicy and takes the signer's certificate
 * from the KeyInfo block that SignXml writes, and GetScpName builds a name from a fixed prefix and
 * an extension GUID.
 */
using System;
using System.Xml;
using Dalnovik.DirectoryServices;
using System.IO;
using System.IO.Compression;
using Dalnovik.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Globalization;
 
namespace Dalnovik.Ifp
{
    public class IfpBase
    {
        /// <summary>
        /// Together the share and extension form the drop path
        /// \\&lt;destination&gt;\IFPDATA\&lt;Extension&gt;\&lt;Sender&gt; &lt;Id&gt;.IFP.
        /// </summary>
        internal const string IfpFileExt = "IFP";
        internal const string IfpShare = "IFPDATA";
        internal const string ScpNameFormat = "Caltafen_{0}";

        internal static void SendPackage(string destination, string file)
        {
            Tracer.LogEntrance(destination, file);

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(file);
            SendPackage(destination, xmlDoc);

            Tracer.LogExit();
        }

        internal static void SendPackage(string destination, XmlDocument xmlDoc)
        {
            Tracer.LogEntrance(destination, xmlDoc);

            // Id, Extension and Sender come from the first element of each name anywhere in the
            // document, so each element must be present.
            string fileName = xmlDoc.SelectSingleNode("//Id").InnerText;
            string ext = xmlDoc.SelectSingleNode("//Extension").InnerText;
            string senderName = xmlDoc.SelectSingleNode("//Sender").InnerText;

            // These checks keep the id and extension from adding path segments, so the file lands
            // inside the extension's own folder.
            if (fileName.IndexOfAny(new[] { '\\', '/' }) >= 0 || ext.IndexOfAny(new[] { '\\', '/' }) >= 0 || ext == ".." || ext == ".") throw new ArgumentException("Package id or extension is not a valid name");

            // The destination folder must already exist

            string baseFolder = String.Format(@"\\{0}\{1}\{2}", destination, IfpShare, ext);

            // The folder is not created here; a missing folder or unreachable share throws
            // DirectoryNotFoundException.
            if (!Directory.Exists(baseFolder)) throw new DirectoryNotFoundException("Network path not found (" + baseFolder.ToUpper() + ")");

            senderName = senderName.Replace(@"\", "@").Replace("/", "@");
            string tempFileName = String.Format(@"{0}\{1} {2}", baseFolder, senderName, fileName);

            // Saving under a name without .IFP and then moving means a .IFP file appears only
            // after the whole document is written; for example \\srv\IFPDATA\Mail\DOMAIN@user 42
            // becomes \\srv\IFPDATA\Mail\DOMAIN@user 42.IFP.
            xmlDoc.Save(tempFileName);
            string IfpFile = String.Format(@"{0}\{1} {2}.{3}", baseFolder, senderName, fileName, IfpFileExt);

            if (Tracer.Enabled) Tracer.Log(string.Format(CultureInfo.InvariantCulture, "Create file {0}", IfpFile));
            // File.Move throws if a file with the target name already exists, as when the same
            // sender sends the same id twice.
            File.Move(tempFileName, IfpFile);

            Tracer.LogExit();

        }

        /// <summary>
        /// Compresses the buffer.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Returns compressed data</returns>
        internal static Byte[] Compress(byte[] data)
        {
            Tracer.LogEntrance(data);

            var output = new MemoryStream();
            // leaveOpen is true, so closing the GZipStream, which writes the remaining compressed
            // data and the gzip trailer, leaves output intact; ToArray still returns the bytes
            // after output is closed.
            var zip = new GZipStream(output, CompressionMode.Compress, true);
            zip.Write(data, 0, data.Length);
            zip.Close();
            output.Close();

            var result = output.ToArray();
            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Decompresses the buffer.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Return uncompressed data</returns>
        internal static byte[] Decompress(byte[] data)
        {
            Tracer.LogEntrance(data);

            // Decompressed bytes are copied out in chunks of up to 10240 until Read returns 0 at
            // the end of the gzip data.
            var buffer = new byte[10240];

            var output = new MemoryStream();

            var input = new MemoryStream();
            // The input is copied into a fresh stream and rewound to position 0 so the
            // decompressor reads from the start.
            input.Write(data, 0, data.Length);
            input.Seek(0, SeekOrigin.Begin);

            var zip = new GZipStream(input, CompressionMode.Decompress, true);
            int read;

            while ((read = zip.Read(buffer, 0, buffer.Length)) != 0)
            {
                output.Write(buffer, 0, read);
            }

            zip.Close();
            input.Close();
            output.Close();

            var result = output.ToArray();
            Tracer.LogExit(result);
            return result;
        }


        /// <summary>
        /// Signs the XML.
        /// </summary>
        /// <param name="xmlDoc">The XML doc.</param>
        /// <param name="certificate">The certificate.</param>
        internal static void SignXml(XmlDocument xmlDoc, X509Certificate2 certificate)
        {
            Tracer.LogEntrance(xmlDoc, certificate);

            // The certificate must carry a private key, which becomes the signing key.
            if (xmlDoc == null) throw new ArgumentNullException("xmlDoc");
            if (certificate == null) throw new ArgumentNullException("certificate");

            // Create a SignedXml object.
            var signedXml = new SignedXml(xmlDoc)
            {
                SigningKey = certificate.PrivateKey
            };

            // Reference the whole document.
            var reference = new Reference { Uri = "" };

            // The empty reference URI covers the whole document, and the enveloped transform
            // leaves the signature element itself out of the digest so it can be appended
            // afterwards.
            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            // Embedding the certificate lets VerifyXmlSignature recover the signer through
            // GetSignatureCertificte without any other lookup.
            keyInfo.AddClause(new KeyInfoX509Data(certificate));

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;
            // The signature is computed only after the reference and key info are set, then
            // appended to the document element.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

            Tracer.LogExit();
        }

        /// <summary>
        /// Verifies the XML signature.
        /// </summary>
        /// <param name="xmlDoc">The XML doc.</param>
        internal static void VerifyXmlSignature(XmlDocument xmlDoc)
        {
            Tracer.LogEntrance(xmlDoc);

            if (xmlDoc == null)
            {
                var ex = new ArgumentNullException("xmlDoc");
                Tracer.LogExit(ex);
                throw ex;
            }

            var nodeList = xmlDoc.GetElementsByTagName("Signature");
            // A document without a Signature element is returned unchanged and no check is made.
            if (nodeList.Count > 0)
            {
                Tracer.Log("Signature found in XmlDocument");

                // Create a new SignedXml object and pass it the XML document class.
                var signedXml = new SignedXml(xmlDoc);

                // Load the first <signature> node. This is the XMLDigitalSignature node.
                var node = (XmlElement)nodeList[0];
                // Only the first Signature element found is loaded, checked and later removed.
                signedXml.LoadXml(node);

                // Retrieve the certificate from the signature block
                X509Certificate2 defaultCert = GetSignatureCertificte(node);

                Tracer.Log("XmlDocument is signed by {0}", defaultCert.Subject);

                // The value defaults to 1 when it is set nowhere; the cast expects an integer
                // value.
                int verifySignatureOnly = (int)ReadComputerRegistryPolicy(@"DalnoVik\Ifp2", "verifySignatureOnly", 1);
                // The flag named verifyChain is passed as CheckSignature's verifySignatureOnly
                // argument: with the default 1 it is true and only the signature is checked
                // against the embedded certificate; with 0 it is false and the certificate is
                // validated as well.
                bool verifyChain = true;
                if (verifySignatureOnly == 0)
                    verifyChain = false;

                // Check the signature and return the result.
                bool checksOk = signedXml.CheckSignature(defaultCert, verifyChain);
                if (!checksOk)
                {
                    // Both branches throw; only the branch for a value of 0 names the
                    // certificate's subject and serial number in the message.
                    if (verifyChain)
                    {
                        var ex = new Exception("The signature was not verified");
                        Tracer.LogExit(ex);
                        throw ex;
                    }
                    else
                    {
                        var ex = new Exception(String.Format(CultureInfo.InvariantCulture, "The signature was not verified. Certificate {0} ({1})", defaultCert.Subject, defaultCert.SerialNumber));
                        Tracer.LogExit(ex);
                        throw ex;
                    }
                }


                // Remove signature from body so clients recognises XML structure
                xmlDoc.DocumentElement.RemoveChild(node);
            }

            Tracer.LogExit();
        }

        public static object ReadComputerRegistryPolicy(string keyPath, string valueName, object defaultValue)
        {
            // First try the policy settings
            object result = null;
            var rkey = Registry.LocalMachine;
            // For keyPath DalnoVik\Ifp2 this reads HKLM\Software\Policies\DalnoVik\Ifp2 first; a
            // value found there wins over the plain Software key.
            var subkey = rkey.OpenSubKey(@"Software\Policies\" + keyPath, false);
            if (subkey != null)
            {
                try
                {
                    result = subkey.GetValue(valueName);
                }
                finally
                {
                    subkey.Close();
                    rkey.Close();
                }
            }

            // The second lookup passes defaultValue to GetValue, so a present key without the
            // value yields the default there; when neither key exists the final check supplies it.
            if (result == null)
            {
                // No policies found, check in software settings
                rkey = Registry.LocalMachine;
                subkey = rkey.OpenSubKey(@"Software\" + keyPath);
                if (subkey != null)
                {
                    try
                    {
                        result = subkey.GetValue(valueName, defaultValue);
                    }
                    finally
                    {
                        subkey.Close();
                        rkey.Close();
                    }
                }
            }


            // If still not found then return from default values
            if (result == null)
                return defaultValue;

            return result;
        }

        private static X509Certificate2 GetSignatureCertificte(XmlElement signatureElement)
        {
            Tracer.LogEntrance(signatureElement);

            XmlNodeList nodeList = signatureElement.GetElementsByTagName("X509Certificate");

            if (nodeList == null)
            {
                var ex = new ArgumentNullException();
                Tracer.LogExit(ex);
                throw ex;
            }

            // The first X509Certificate element's text is base64-decoded into the certificate; any
            // further certificates in the block are ignored.
            XmlNode node = nodeList[0];
            var result = new X509Certificate2(Convert.FromBase64String(node.InnerText));

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Gets the name of the SCP.
        /// </summary>
        /// <param name="extensionGuid">The extension GUID.</param>
        /// <returns>Name</returns>
        public static string GetScpName(Guid extensionGuid)
        {

            Tracer.LogEntrance(extensionGuid);
            // Produces Caltafen_ followed by the GUID in 36-character hyphenated form, upper-cased
            // with the current culture.
            var result = String.Format(CultureInfo.InvariantCulture, ScpNameFormat, extensionGuid.ToString("D").ToUpper());
            Tracer.LogExit(result);
            return result;
        }
    }
}
