using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Dalnovik.Diagnostics;
using Dalnovik.Net.ActiveDirectory;

namespace Dalnovik.Ifp
{
    /// <summary>
    /// Represents a client that can send/receive IFP packages.
    /// </summary>
    public class IfpClient : IfpBase
    {
        /// <summary>
        /// Stays null when no computer certificate qualifies; packages are then sent unsigned.
        /// </summary>
        private readonly X509Certificate2 certificate;
        private readonly string feedbackServer;
        private Guid gpExtensionGuid;

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpClient"/> class.
        /// <para>This constructor queries Active Directory for the feedback server for the given Group Policy Extension GUID.</para>
        /// </summary>
        /// <param name="gpExtensionGuid">The Group Policy Extension GUID.</param>
        public IfpClient(Guid gpExtensionGuid) : this(null, gpExtensionGuid)
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IfpClient"/> class.
        /// </summary>
        /// <param name="server">The feedback server that created/publish the specified Service Connection Point.</param>
        /// <param name="gpExtensionGuid">The Group Policy Extension GUID.</param>
        public IfpClient(string server, Guid gpExtensionGuid)
        {
            Tracer.LogEntrance(server, gpExtensionGuid);
            this.gpExtensionGuid = gpExtensionGuid;

            // An explicit server skips the directory lookup entirely.
            if (server != null)
            {
                feedbackServer = server;
            }
            else
            {
                // The lookup can return null; the client is still built, and Send then does
                // nothing.
                feedbackServer = GetFeedbackServerName(this.gpExtensionGuid);

                if (feedbackServer == null)
                {
                    Logger.LogToEventLog("No feedback server found", EventLogEntryType.Information);
                    Tracer.Log(string.Format(CultureInfo.InvariantCulture, "No feedback server found for service {0}", gpExtensionGuid));
                }
            }

            // The certificate is chosen once, so a certificate renewed later is not picked up
            // until a new client is created.
            certificate = FindComputerCertificate();
            Tracer.LogExit();
        }

        /// <summary>
        /// Sends IFP packet to the feedback server.
        /// </summary>
        /// <param name="compress">Use compression when set to <value>true</value>, otherwise do not use compression.</param>
        /// <param name="priority">The priority level.</param>
        /// <param name="data">The extension feedback data.</param>
        /// <exception cref="System.ArgumentNullException">data is null</exception>
        public void Send(bool compress, IfpPackage.PackagePriority priority, string data)
        {
            Tracer.LogEntrance(compress, priority, data);

            // With no feedback server, Send returns silently and the data is dropped without an
            // exception.
            if (feedbackServer != null)
            {
                // The null check sits inside the server check, so a null argument is only rejected
                // when a server is known.
                if (data == null)
                {
                    var exception = new ArgumentNullException("data");
                    Tracer.LogExit(exception);
                    throw exception;
                }

                var ifpPackage = new IfpPackage
                                     {
                                         Priority = priority,
                                         Extension = gpExtensionGuid.ToString("B"),
                                         Encoding = Encoding.UTF8.WebName
                                     };

                // The bytes are always UTF-8, matching the encoding name placed in the header
                // above.
                byte[] uncompressedData = Encoding.UTF8.GetBytes(data);

                if (compress)
                {
                    byte[] compressedData = Compress(uncompressedData);
                    ifpPackage.Data = Convert.ToBase64String(compressedData);
                    // The server reads this flag to decide whether to decompress, so it must
                    // always match how Data was produced.
                    ifpPackage.IsCompressed = true;
                }
                else
                {
                    ifpPackage.Data = Convert.ToBase64String(uncompressedData);
                    ifpPackage.IsCompressed = false;
                }

                // The signature has to be added after serialization, because it covers the
                // finished XML document.
                XmlDocument xmlDoc = IfpPackage.Serialize(ifpPackage);

                if (certificate != null)
                {
                    SignXml(xmlDoc, certificate);
                }

                SendPackage(feedbackServer, xmlDoc);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Gets the feedback server.
        /// </summary>
        /// <value>The feedback server.</value>
        public string FeedbackServer
        {
            get { return feedbackServer; }
        }

        /// <summary>
        /// Gets the feedback service connection point for the server registered for the given Group Policy Extension GUID.
        /// </summary>
        /// <param name="extensionGuid">The extension GUID.</param>
        /// <returns>The feedback service connection point for the server registered the given Group Policy Extension GUID.</returns>
        public static ServiceConnectionPoint GetFeedbackServiceConnectionPoint(Guid extensionGuid)
        {
            return GetFeedbackServiceConnectionPoint(extensionGuid, null);
        }

        /// <summary>
        /// Gets the feedback service connection point for the server registered for the given Group Policy Extension GUID.
        /// </summary>
        /// <param name="extensionGuid">The extension GUID.</param>
        /// <param name="serverName">The feedback server to get service connection point from.</param>
        /// <returns>The feedback service connection point for the server registered the given Group Policy Extension GUID.</returns>
        public static ServiceConnectionPoint GetFeedbackServiceConnectionPoint(Guid extensionGuid, string serverName)
        {
            Tracer.LogEntrance();

            ServiceConnectionPoint result = null;
            string serviceConnectionPointName = GetScpName(extensionGuid);

            if (serverName != null)
            {
                result = ServiceConnectionPoint.GetByServerName(serverName, serviceConnectionPointName);
            }
            else
            {
                // A null location searches the whole directory for every server that published
                // this extension's SCP.
                ServiceConnectionPoint[] scpArray = ServiceConnectionPoint.Find(serviceConnectionPointName, null, null);

                if (Tracer.Enabled) Tracer.Log("Number of SCP objects retrieved is {0}.", scpArray.Length.ToString());

                // A single match is used as it is, whatever its flags say.
                if (scpArray.Length == 1)
                {
                    result = scpArray[0];
                }
                else
                {
                    // Check to see if multiple or no computers exposed IFP SCPs
                    for (int tempArray1Index = 0; tempArray1Index < scpArray.Length; tempArray1Index++)
                    {
                        // Among several matches, the first one with the lowest flag bit set wins.
                        if ((scpArray[tempArray1Index].Flags & 0x00000001) == 1)
                        {
                            result = scpArray[tempArray1Index];
                            break;
                        }
                    }

                    // If no match has that flag bit, fall back to the newest by creation time. An
                    // empty result leaves null.
                    if (result == null)
                    {
                        // Nothing found so far, return the latest published
                        var compareDate = DateTime.MinValue;

                        for (int tempArray1Index = 0; tempArray1Index < scpArray.Length; tempArray1Index++)
                        {
                            // A strict comparison keeps the earlier entry when two creation times
                            // are equal.
                            if (scpArray[tempArray1Index].CreatedTime > compareDate)
                            {
                                result = scpArray[tempArray1Index];
                                compareDate = scpArray[tempArray1Index].CreatedTime;
                            }                            
                        }
                    }
                }
            }

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Gets the name of the feedback server for the given Group Policy Extension GUID.
        /// </summary>
        /// <param name="extensionGuid">The extension GUID.</param>
        /// <returns>The feedback server name (DNS) for the given Group Policy Extension GUID.</returns>
        public static string GetFeedbackServerName(Guid extensionGuid)
        {
            Tracer.LogEntrance(extensionGuid);

            string result = null;
            ServiceConnectionPoint serviceConnectionPoint = GetFeedbackServiceConnectionPoint(extensionGuid);

            if (serviceConnectionPoint != null)
            {
                // The DNS name of the SCP becomes the target host for Send.
                result = serviceConnectionPoint.DnsName;
            }

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Returns the client computer's x509 certificate.
        /// </summary>
        /// <returns>The client computer's x509 certificate or null if no valid certificate was found.</returns>
        private static X509Certificate2 FindComputerCertificate()
        {
            Tracer.LogEntrance();

            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            X509Certificate2 result = null;

            try
            {
                store.Open(OpenFlags.ReadOnly);
                // The last argument asks for valid certificates only, and Verify below checks the
                // chain again for each one.
                X509Certificate2Collection allCertificates = store.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true);

                if (allCertificates != null)
                {
                    X509Certificate2Enumerator e = allCertificates.GetEnumerator();

                    while (e.MoveNext())
                    {
                        X509Certificate2 currentCertificate = e.Current;

                        // Signing needs the private key, so a certificate that only holds the
                        // public key is skipped.
                        if (currentCertificate.Verify() && (currentCertificate.HasPrivateKey))
                        {
                            // Of the qualifying certificates, the one that expires last is kept.
                            if (result == null || currentCertificate.NotAfter > result.NotAfter)
                            {
                                result = currentCertificate;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A store failure is only traced and null is returned, which makes the client send
                // unsigned.
                Tracer.Log(e);
            }
            finally
            {
                store.Close();
            }

            Tracer.LogExit(result);
            return result;
        }
    }
}
