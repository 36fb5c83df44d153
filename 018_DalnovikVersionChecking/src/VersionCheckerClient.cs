/*
 * WCF client proxy for the version contract; each method passes its arguments unchanged through
 * the channel and returns the service's reply.
 */
using System.ServiceModel;

namespace Dalnovik.VersionChecking
{
    public class VersionCheckerClient : ClientBase<IVersionChecker>, IVersionChecker
    {
        /// <summary>
        /// Binding and address are built in code, so no endpoint configuration is read.
        /// </summary>
        public VersionCheckerClient() : base(new WSHttpBinding(SecurityMode.None), new EndpointAddress("http://update.example/VersionChecker.svc")) { }

        public bool IsLatestVersion(string productName, string componentName, string version)
        {
            return Channel.IsLatestVersion(productName, componentName, version);
        }


        public string GetResponseUrl(string productName, string componentName, string version)
        {
            return Channel.GetResponseUrl(productName, componentName, version);
        }
    }
}
