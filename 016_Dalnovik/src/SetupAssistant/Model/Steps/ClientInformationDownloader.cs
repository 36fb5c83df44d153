using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// Reads the client information XML from the web:
    /// <code>
    /// &lt;ClientInformation Version="3.1.0.0"&gt;
    ///   &lt;Installer Platform="x64" Path="Caltafen.uReset.Client-x64.msi" /&gt;
    ///   &lt;Installer Platform="x86" Path="Caltafen.uReset.Client-x86.msi" /&gt;
    /// &lt;/ClientInformation&gt;
    /// </code>
    /// An installer path is taken relative to the XML's address.
    /// </summary>
    public class ClientInformationDownloader
    {
        public ClientInformation GetClientInformation(bool certificateValidationEnabled, string clientInformationXmlUrl)
        {
            Tracer.LogEntrance(certificateValidationEnabled, clientInformationXmlUrl);
            var address = new Uri(clientInformationXmlUrl);
            XElement root;
            using (var response = OpenResponse(address, certificateValidationEnabled))
            using (var stream = response.GetResponseStream())
            {
                root = XElement.Load(stream);
            }

            var clientInformation = new ClientInformation
            {
                Version = new Version((string)root.Attribute("Version")),
                InstallerPathForx64 = GetInstallerPath(root, "x64", address),
                InstallerPathForx86 = GetInstallerPath(root, "x86", address)
            };
            return Tracer.LogExit(clientInformation);
        }

        /// <summary>
        /// Starts a download; without certificate validation any server certificate is accepted
        /// for this request.
        /// </summary>
        internal static WebResponse OpenResponse(Uri address, bool certificateValidationEnabled)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            if (!certificateValidationEnabled)
            {
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            return request.GetResponse();
        }

        private static string GetInstallerPath(XElement root, string platform, Uri baseAddress)
        {
            foreach (var installer in root.Elements("Installer"))
            {
                if ((string)installer.Attribute("Platform") == platform)
                {
                    return new Uri(baseAddress, (string)installer.Attribute("Path")).AbsoluteUri;
                }
            }

            throw new InvalidDataException("The client information has no " + platform + " installer.");
        }
    }
}
