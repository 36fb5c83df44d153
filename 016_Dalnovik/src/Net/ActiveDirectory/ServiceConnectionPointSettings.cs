/*
 * Holds the settings of one service connection point, either passed in directly or read back from
 * a directory entry whose keywords carry prefixed fields. Once built, an instance never changes,
 * since every field is readonly and only getters are exposed. Equality compares name, version,
 * service, binding information and the site list in any order. The hash uses only the first four,
 * so equal instances always hash alike.
 */
using System;
using System.DirectoryServices;

namespace Dalnovik.Net.ActiveDirectory
{
    public class ServiceConnectionPointSettings
    {
        private readonly string bindingInformation;

        private readonly string dnsName;

        private readonly string name;

        private readonly string service;

        private readonly string[] sites;

        private readonly string version;

        private readonly string className = "serviceConnectionPoint";

        public ServiceConnectionPointSettings(string name, string version, string service, string bindingInformation, string[] sites)
        {
            this.name = name;
            this.version = version;
            this.service = service;
            this.bindingInformation = bindingInformation;
            this.sites = sites;
        }

        /// <summary>
        /// Leaves dnsName unset in the other constructor, so only instances read from the directory
        /// have a DnsName.
        /// </summary>
        public ServiceConnectionPointSettings(DirectoryEntry scpDirEntry)
        {
            this.name = scpDirEntry.Name;

            var sitesValue = new System.Collections.Generic.List<string>();

            // The first two characters of each keyword pick its field: "1:" sets the version, "2:"
            // sets the service and "3:" adds a site, so "3:Lab" adds site "Lab". Other prefixes
            // are ignored. A repeated "1:" or "2:" overwrites the earlier value. A keyword shorter
            // than two characters makes Substring throw.
            foreach (string keyword in scpDirEntry.Properties["keywords"])
            {
                switch (keyword.Substring(0, 2))
                {
                    case "1:" :
                        this.version = keyword.Substring(2);
                        break;
                    case "2:" :
                        this.service = keyword.Substring(2);
                        break;
                    case "3:" :
                        sitesValue.Add(keyword.Substring(2));
                        break;
                    default:
                        break;
                }
            }
            // An empty site list is stored as null, so an entry without site keywords compares
            // equal to settings built with null sites.
            if (sitesValue.Count > 0)
            {
                this.sites = sitesValue.ToArray();
            }
            else
            {
                this.sites = null;
            }
            // Only the first value of each multi-valued attribute is kept.
            this.bindingInformation = (string)scpDirEntry.Properties["serviceBindingInformation"][0];
            this.dnsName = (string)scpDirEntry.Properties["serviceDNSName"][0];
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            
            var other = (ServiceConnectionPointSettings)obj;
            if (other.Name == this.Name && 
                other.Version == this.Version && 
                other.Service == this.Service && 
                other.BindingInformation == this.BindingInformation)
            {
                // A null site list equals only another null site list.
                if (other.Sites == null || this.sites == null)
                {
                    return other.Sites == null && this.sites == null;
                }

                // With equal lengths, each of this instance's sites must appear in the other's
                // list. Duplicates are not counted, so ["a","a"] equals ["a","b"] but not the
                // reverse.
                if (other.Sites.Length == this.sites.Length)
                {
                    var thisSites = new System.Collections.Specialized.StringCollection();
                    thisSites.AddRange(this.Sites);

                    var otherSites = new System.Collections.Specialized.StringCollection();
                    otherSites.AddRange(other.Sites);
                    foreach (string site in thisSites)
                    {
                        if (!otherSites.Contains(site))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Sites and DnsName are left out; this still agrees with Equals, because equal instances
        /// share these four fields.
        /// </summary>
        public override int GetHashCode()
        {
            string hash = this.Name + this.Version + this.Service + this.BindingInformation;
            return hash.GetHashCode();
        }
        
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public string Version
        {
            get
            {
                return this.version;
            }
        }

        public string Service
        {
            get
            {
                return this.service;
            }
        }

        public string BindingInformation
        {
            get
            {
                return this.bindingInformation;
            }
        }

        public string DnsName
        {
            get
            {
                return this.dnsName;
            }
        }

        public string ClassName
        {
            get
            {
                return this.className;
            }
        }

        /// <summary>
        /// Private, yet Equals can read it on the other instance because access is checked per
        /// class.
        /// </summary>
        private string[] Sites
        {
            get
            {
                return this.sites;
            }
        }
    }
}
