using System;
using System.Globalization;
using Dalnovik.DependencyManagement;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// One binding of an IIS web site, as the web site dialogs list it.
    /// </summary>
    public class WebsiteInfo : NotifyObjectBase
    {
        private bool _isSelected;

        public string SiteName { get; set; }

        /// <summary>
        /// The binding's host header; empty when the site answers to any host name.
        /// </summary>
        public string HostName { get; set; }

        public int PortNumber { get; set; }

        /// <summary>
        /// "http" or "https".
        /// </summary>
        public string Protocol { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// The site's address, e.g. "http://server.example.local:8080"; a binding without a host
        /// header is addressed by this computer's DNS name, and the protocol's default port is
        /// left out.
        /// </summary>
        public string Url
        {
            get { return GetUrl(Protocol, PortNumber); }
        }

        /// <summary>
        /// The site's secure address: the binding's own for an https binding, else https on the
        /// default port.
        /// </summary>
        public string SSLUrl
        {
            get { return string.Equals(Protocol, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? Url : GetUrl(Uri.UriSchemeHttps, 443); }
        }

        public override string ToString()
        {
            return SiteName + " (" + Url + ")";
        }

        private string GetUrl(string protocol, int portNumber)
        {
            var host = string.IsNullOrEmpty(HostName) ? Identity.LocalComputerInformation.DnsName : HostName;
            var defaultPort = string.Equals(protocol, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80;
            return portNumber == defaultPort
                ? string.Format(CultureInfo.InvariantCulture, "{0}://{1}", protocol, host)
                : string.Format(CultureInfo.InvariantCulture, "{0}://{1}:{2}", protocol, host, portNumber);
        }
    }
}
