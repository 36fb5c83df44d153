/*
 * Collects Group Policy links by reading the gPLink attribute of domains, organizational units and
 * sites that have one. It searches the domain partition and the Sites container of the
 * configuration partition, found through RootDSE, with the same filter. Each gPLink value is
 * parsed into GPO GUIDs, and one GroupPolicyLink per GUID is returned, tagged with a link type
 * taken from the holder's DN.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Dalnovik.ActiveDirectory;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyLinkLoader : IGroupPolicyLinkLoader
    {
        /// <summary>
        /// dcName may be null; it is passed to the connection and to both searches.
        /// </summary>
        public IEnumerable<GroupPolicyLink> GetGroupPolicyLinks(DomainIdentity domain, string dcName = null)
        {
            Tracer.LogEntrance(LogLevels.Verbose, domain, dcName);

            var groupPolicyLinks = new List<GroupPolicyLink>();

            var domainPath = domain.DistinguishedName.Value;
            var properties = new[] { "gPLink" };

            const string searchFilter = "(&(|(objectCategory=domain)(objectCategory=organizationalUnit)(objectCategory=site))(gPLink=*))";

            // Site objects live in the configuration partition, which the search of the domain does
            // not reach, so CN=Sites below it is searched too.
            string sitesPath;
            using (var connection = LdapConnectionHelper.NewConnection(domain.DistinguishedName, dcName))
            {
                // An empty base DN with base scope reads the RootDSE entry, whose
                // configurationNamingContext gives the configuration partition's DN.
                var response = (SearchResponse)connection.SendRequest(new SearchRequest("", (string)null, SearchScope.Base, "configurationNamingContext"));
                sitesPath = "CN=Sites," + (string)response.Entries[0].Attributes["configurationNamingContext"][0];
            }

            // Domain results come first, then site results; links inside one gPLink value keep
            // their order.
            foreach (var searchResult in DirectorySearcher.FindDirectoryObjects(domainPath, properties, searchFilter, true, dcName)
                         .Concat(DirectorySearcher.FindDirectoryObjects(sitesPath, properties, searchFilter, true, dcName)))
            {
                var dn = new NameDistinguished(searchResult.DistinguishedName);
                var gpLinks = searchResult.ReadString("gPLink");

                var linkType = GetLinkType(dn);

                Tracer.Log(LogLevels.Verbose, "Found {0}: '{1}' with links '{2}'", linkType, dn, gpLinks);
                groupPolicyLinks.AddRange(ExtractGpoGuids(gpLinks).Select(gpoGuid => new GroupPolicyLink(dn, gpoGuid, linkType)));
            }

            return Tracer.LogExit(LogLevels.Verbose, groupPolicyLinks);
        }

        private static IEnumerable<Guid> ExtractGpoGuids(string gpLinks)
        {
            Tracer.LogEntrance(LogLevels.Verbose, gpLinks);

            var guids = (from gpo in gpLinks.Split('[')
                         where gpo.Length > 1
                         let startCurlIndex = gpo.IndexOf('{')
                         let endCurlIndex = gpo.IndexOf('}')
                         let gpoGuid = gpo.Substring(startCurlIndex, endCurlIndex - startCurlIndex + 1)
                         select new Guid(gpoGuid))
                .ToList();

            return Tracer.LogExit(LogLevels.Verbose, guids);
        }

        /// <summary>
        /// Any OU= part marks an organizational unit; otherwise any CN= part marks a site, as site
        /// DNs sit under CN=Sites; a DN of only DC= parts is the domain. The checks are
        /// case-sensitive.
        /// </summary>
        private static LinkType GetLinkType(NameDistinguished dn)
        {
            if (dn.Value.Contains("OU="))
                return LinkType.OrganizationUnit;

            if (dn.Value.Contains("CN="))
                return LinkType.Site;

            return LinkType.Domain;
        }
    }
}
