// Stands in for IIS's Microsoft.Web.Administration: ServerManager reads the sites and their bindings from IIS's
// configuration file %windir%\System32\inetsrv\config\applicationHost.config (system.applicationHost/sites), as the
// real one does when it opens the local server's configuration. Only the members the Setup Assistant calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The local IIS configuration. The sites are read when the manager is created.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        /// <summary>
        /// Opens the local server's configuration. A 32-bit process on 64-bit Windows reads it through
        /// Sysnative, since its System32 is redirected to SysWOW64, which has no IIS configuration.
        /// </summary>
        public ServerManager()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32",
                @"inetsrv\config\applicationHost.config"))
        {
        }

        /// <summary>
        /// Opens the configuration in the given applicationHost.config file.
        /// </summary>
        public ServerManager(string applicationHostConfigurationPath)
        {
            var sites = XDocument.Load(applicationHostConfigurationPath).Root.Elements("system.applicationHost").Elements("sites").Elements("site");
            Sites = new SiteCollection(sites.Select(site => new Site(site)));
        }

        public SiteCollection Sites { get; private set; }

        public void Dispose()
        {
        }
    }

    public sealed class SiteCollection : ReadOnlyCollection<Site>
    {
        internal SiteCollection(IEnumerable<Site> sites)
            : base(sites.ToList())
        {
        }
    }

    /// <summary>
    /// A site element: its name and bindings.
    /// </summary>
    public sealed class Site
    {
        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            Bindings = new BindingCollection(site.Elements("bindings").Elements("binding").Select(binding => new Binding(binding)));
        }

        public string Name { get; private set; }

        public BindingCollection Bindings { get; private set; }
    }

    public sealed class BindingCollection : ReadOnlyCollection<Binding>
    {
        internal BindingCollection(IEnumerable<Binding> bindings)
            : base(bindings.ToList())
        {
        }
    }

    /// <summary>
    /// A binding element. For http and https, bindingInformation is "address:port:host" ("*:80:" is every
    /// address on port 80 with no host name); other protocols keep their own format and have no end point.
    /// </summary>
    public sealed class Binding
    {
        internal Binding(XElement binding)
        {
            Protocol = (string)binding.Attribute("protocol") ?? string.Empty;
            Host = string.Empty;
            // The host follows the last colon and the port the one before it, so an IPv6 address ("[::1]:80:")
            // keeps its own colons.
            var information = (string)binding.Attribute("bindingInformation") ?? string.Empty;
            var hostSeparator = information.LastIndexOf(':');
            var portSeparator = hostSeparator > 0 ? information.LastIndexOf(':', hostSeparator - 1) : -1;
            if (Protocol.StartsWith("http", StringComparison.OrdinalIgnoreCase) && portSeparator >= 0)
            {
                var address = information.Substring(0, portSeparator);
                EndPoint = new IPEndPoint(address == "*" || address.Length == 0 ? IPAddress.Any : IPAddress.Parse(address.Trim('[', ']')),
                    int.Parse(information.Substring(portSeparator + 1, hostSeparator - portSeparator - 1), CultureInfo.InvariantCulture));
                Host = information.Substring(hostSeparator + 1);
            }
        }

        public string Protocol { get; private set; }

        public string Host { get; private set; }

        public IPEndPoint EndPoint { get; private set; }
    }
}
