/*
 * Builds the list of local IIS web site bindings offered for selection and reports the chosen one
 * to a setup step. The constructor picks a source by OS build. Below 6000 it reads the IIS
 * metabase through ADSI; otherwise it uses ServerManager from Microsoft.Web.Administration. Both
 * readers add one WebsiteInfo per binding to the same collection. The selection is the first item
 * whose IsSelected flag is set, and SetUserInput copies its URLs, site name and protocol into the
 * step inputs.
 */
#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Linq;

using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.View;

using Microsoft.Web.Administration;

using Site = Microsoft.Web.Administration.Site;

#endregion

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class WebsiteData : DialogData
    {
        private readonly Collection<WebsiteInfo> _webSites;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public WebsiteData()
        {
            _webSites = new Collection<WebsiteInfo>();
            // Any exception from either reader is shown in an error dialog instead of leaving the
            // constructor. The list keeps whatever entries were added before the failure.
            try
            {
                if (Environment.OSVersion.Version.Build < 6000)
                {
                    GetLegacyWebSites();
                }
                else
                {
                    GetWebSites();
                }
            }
            catch (Exception ex)
            {
                ErrorDialog.DisplayError(ex);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public WebsiteInfo SelectedItem
        {
            get { return Websites.FirstOrDefault(info => info.IsSelected); }
        }

        public Collection<WebsiteInfo> Websites { get { return _webSites; } }

        private void GetLegacyWebSites()
        {
            SetupTracer.LogEntrance();
            // Each child of the W3SVC node whose schema class is IIsWebServer is a site. Its plain
            // and secure binding lists are copied to string arrays and expanded into http and
            // https entries under the site's ServerComment.
            using (var iisRoot = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                foreach (DirectoryEntry child in iisRoot.Children)
                {
                    // Disposes each child entry once it has been read.
                    using (child)
                    {
                        if (child.SchemaClassName == "IIsWebServer")
                        {
                            string[] bindings = new string[child.Properties["ServerBindings"].Count];
                            for (int i = 0; i < child.Properties["ServerBindings"].Count; i++)
                            {
                                bindings[i] = child.Properties["ServerBindings"][i].ToString();
                            }

                            AddLegacyNodes(child.Properties["ServerComment"].Value.ToString(), bindings, "http");

                            // Secure bindings are optional, so a site with none adds only http
                            // entries.
                            if (child.Properties["SecureBindings"].Count > 0)
                            {
                                string[] secureBindings = new string[child.Properties["SecureBindings"].Count];
                                for (int i = 0; i < child.Properties["SecureBindings"].Count; i++)
                                {
                                    secureBindings[i] = child.Properties["SecureBindings"][i].ToString();
                                }
                                AddLegacyNodes(child.Properties["ServerComment"].Value.ToString(), secureBindings, "https");
                            }
                        }
                    }
                }
            }
            SetupTracer.LogExit();
        }

        /// <summary>
        /// Each legacy binding string is split on colons into address, port and host name. Example:
        /// :8080:intranet gives host intranet and port 8080. The port is parsed with the invariant
        /// culture, and every entry from one call shares the given protocol and site name.
        /// </summary>
        private void AddLegacyNodes(string siteName, IEnumerable<string> bindings, string protocol)
        {
            SetupTracer.LogEntrance(siteName, bindings, protocol);
            foreach (string s in bindings)
            {
                string[] bindingInfo;
                bindingInfo = s.Split(':');
                var wi = new WebsiteInfo { HostName = bindingInfo[2], PortNumber = int.Parse(bindingInfo[1], System.Globalization.CultureInfo.InvariantCulture), Protocol = protocol, SiteName = siteName };
                _webSites.Add(wi);
            }
            SetupTracer.LogExit();
        }

        /// <summary>
        /// Walks every site's bindings and keeps those whose protocol starts with http, ignoring
        /// case. Both http and https bindings are therefore added, each as its own entry with the
        /// binding's host and endpoint port.
        /// </summary>
        private void GetWebSites()
        {
            SetupTracer.LogEntrance();
            using (var sm = new ServerManager())
            {
                foreach (Site webSite in sm.Sites)
                {
                    foreach (Binding binding in webSite.Bindings)
                    {
                        if (binding != null && binding.Protocol.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            var wi = new WebsiteInfo { HostName = binding.Host, PortNumber = binding.EndPoint.Port, Protocol = binding.Protocol, SiteName = webSite.Name };
                            Websites.Add(wi);
                        }
                    }
                }
            }
            SetupTracer.LogExit();
        }

        #region DialogData Members

        public override bool Validate(out string message)
        {
            message = "You have to select a web site.";
            if (SelectedItem == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects a selection, as checked by Validate. Each key is overwritten if it is already
        /// present.
        /// </summary>
        public override void SetUserInput(StepBase stepCommand)
        {
            stepCommand.InputProperties["SSLUrl"] = SelectedItem.SSLUrl;
            stepCommand.InputProperties["Url"] = SelectedItem.Url;
            stepCommand.InputProperties["SiteName"] = SelectedItem.SiteName;
            stepCommand.InputProperties["Protocol"] = SelectedItem.Protocol;
        }

        #endregion
    }
}
