namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using DirectoryServices;

    using Identity;

    /// <summary>
    /// Wrapper class for loading <see cref="IGroupPolicyObject" /> using LDAP (ADAM/AD).
    /// </summary>
    public class GroupPolicyLoader : IGroupPolicyLoader
    {
        #region Static Fields

        /// <summary>
        /// The LDAP filter used to identify Group Policy Objects
        /// </summary>
        private const string GPOTypeFilter = "(objectCategory=groupPolicyContainer)";

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a Group Policy.
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="name">Name of the GPO to return.</param>
        /// <returns>A list of Group Policy Objects.</returns>
        public IEnumerable<IGroupPolicyObject> GetGroupPolicyObjectsByName(DomainIdentity domain, string name)
        {
            return GetGroupPolicyObjectsByName(domain, name, null);
        }

        /// <summary>
        /// Returns a Group Policy based on the query and scope
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="name">Name of the GPO to return.</param>
        /// <param name="dcName">DC to search in (optional).</param>
        /// <returns>A list of Group Policy Objects.</returns>
        public IEnumerable<IGroupPolicyObject> GetGroupPolicyObjectsByName(DomainIdentity domain, string name, string dcName)
        {
            var result = new List<IGroupPolicyObject>();

            // The name is escaped before it goes into the filter, so LDAP filter characters such
            // as '*', '(' or ')' in a display name are matched literally.
            string filter = string.Format("(&{0}(displayName={1}))", GPOTypeFilter, GpoSearchHelper.EscapeFilterValue(name));
            var searcher = CreateGroupPolicySearcher(domain, filter, dcName);

            // Every returned entry is disposed after use, whether or not it is a valid policy, so
            // only the built GroupPolicyObject values outlive the loop.
            foreach (var directoryObject in searcher.FindAll())
            {
                if (IsValidGroupPolicy(directoryObject))
                {
                    result.Add(CreateGroupPolicyObject(directoryObject));
                }

                directoryObject.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Returns a Group Policy.
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="id">The Group Policy identified on the format {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}</param>
        /// <returns>The Group Policy Object.</returns>
        public IGroupPolicyObject GetGroupPolicyObjectById(DomainIdentity domain, Guid id)
        {
            return GetGroupPolicyObjectById(domain, id, null);
        }

        /// <summary>
        /// Returns a Group Policy.
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="id">The Group Policy identified on the format {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}</param>
        /// <param name="dcName">DC to search in (optional).</param>
        /// <returns>The Group Policy Object.</returns>
        public IGroupPolicyObject GetGroupPolicyObjectById(DomainIdentity domain, Guid id, string dcName)
        {
            // GPO container names are the GUID in braces and upper case, so the id is formatted
            // with "B" and upper-cased to match the cn exactly, e.g.
            // {31B2F340-016D-11D2-945F-00C04FB984F9}.
            string filter = string.Format("(&{0}(name={1}))", GPOTypeFilter, id.ToString("B").ToUpperInvariant());
            var searcher = CreateGroupPolicySearcher(domain, filter, dcName);

            // FindOne yields null when nothing matches; that case and an entry without the
            // required attributes both return null rather than throwing.
            using (var directoryEntry = searcher.FindOne())
            {
                return directoryEntry != null && IsValidGroupPolicy(directoryEntry) ? CreateGroupPolicyObject(directoryEntry) : null;
            }
        }

        /// <summary>
        /// Returns a Group Policy.
        /// </summary>
        /// <param name="gpoLdapPath">The path to the Group Policy object.</param>
        /// <returns>The Group Policy Object.</returns>
        public IGroupPolicyObject GetGroupPolicyObjectByPath(string gpoLdapPath)
        {
            return GetGroupPolicyObjectByPath(gpoLdapPath, null);
        }

        /// <summary>
        /// Returns a Group Policy.
        /// </summary>
        /// <param name="gpoLdapPath">The path to the Group Policy object.</param>
        /// <param name="dcName">DC to query against (optional)</param>
        /// <returns>The Group Policy Object.</returns>
        public IGroupPolicyObject GetGroupPolicyObjectByPath(string gpoLdapPath, string dcName)
        {
            gpoLdapPath = string.IsNullOrEmpty(dcName) ? gpoLdapPath : "LDAP://" + dcName + "/" + gpoLdapPath.Substring(7);

            using (var de = DirectoryServicesFactory.CreateDirectoryEntry(gpoLdapPath))
            {
                // A path that binds but lacks displayName, gPCFileSysPath or versionNumber returns
                // null instead of a partly filled object.
                return IsValidGroupPolicy(de) ? CreateGroupPolicyObject(de) : null;
            }
        }

        /// <summary>
        /// Returns a list of Group Policy Objects, found in the specified domain.
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <returns>A list of Group Policy Objects</returns>
        public IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain)
        {
            return GetGroupPolicyObjects(domain, null);
        }

        /// <summary>
        /// Returns a list of Group Policy Objects, found in the specified domain.
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="dcName">DC to search in (optional)</param>
        /// <returns>A list of Group Policy Objects</returns>
        public IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain, string dcName)
        {
            var gpoDirectoryObjects = new List<IGroupPolicyObject>();

            // The filter selects only policy containers; the one-level scope set in
            // CreateGroupPolicySearcher limits the search to direct children of the Policies
            // container.
            using (var searcher = CreateGroupPolicySearcher(domain, GPOTypeFilter, dcName))
            {
                foreach (var gpoDirectoryObject in searcher.FindAll())
                {
                    if (IsValidGroupPolicy(gpoDirectoryObject))
                    {
                        gpoDirectoryObjects.Add(CreateGroupPolicyObject(gpoDirectoryObject));
                    }

                    gpoDirectoryObject.Dispose();
                }
            }

            return gpoDirectoryObjects;
        }

        /// <summary>
        /// Returns a list of Group Policy Objects, found in the specified domain, that have the extension specified by the extensionGuid parameter
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="extensionGuid">The extension to look for.</param>
        /// <param name="gpoPart">The part of the extension (User or Machine).</param>
        /// <returns>A list of Group Policy Objects</returns>
        public IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain, Guid extensionGuid, GpoPart gpoPart)
        {
            return GetGroupPolicyObjects(domain, extensionGuid, gpoPart, null);
        }

        /// <summary>
        /// Returns a list of Group Policy Objects, found in the specified domain, that have the extension specified by the extensionGuid parameter
        /// </summary>
        /// <param name="domain">ADAM/AD domain.</param>
        /// <param name="extensionGuid">The extension to look for.</param>
        /// <param name="gpoPart">The part of the extension (User or Machine).</param>
        /// <param name="dcName">DC to search in (optional)</param>
        /// <returns>A list of Group Policy Objects</returns>
        public IEnumerable<IGroupPolicyObject> GetGroupPolicyObjects(DomainIdentity domain, Guid extensionGuid, GpoPart gpoPart, string dcName)
        {
            var gpoDirectoryObjects = new List<IGroupPolicyObject>();
            // Machine picks the computer extension attribute; every other GpoPart value falls
            // through to the user attribute.
            string attributeName = gpoPart == GpoPart.Machine ? "gPCMachineExtensionNames" : "gPCUserExtensionNames";
            string extensionValue = extensionGuid.ToString("B").ToUpperInvariant();
            // The wildcard substring match finds the GUID anywhere in the bracketed extension
            // list, whether it appears as an extension GUID or as a UI GUID.
            string filter = string.Format("(&{0}({1}=*{2}*))", GPOTypeFilter, attributeName, extensionValue);

            using (var searcher = CreateGroupPolicySearcher(domain, filter, dcName))
            {
                foreach (var gpoDirectoryObject in searcher.FindAll())
                {
                    if (IsValidGroupPolicy(gpoDirectoryObject))
                    {
                        gpoDirectoryObjects.Add(CreateGroupPolicyObject(gpoDirectoryObject));
                    }

                    gpoDirectoryObject.Dispose();
                }
            }

            return gpoDirectoryObjects;
        }

        /// <summary>
        /// Extracts the links to Group Policy Objects in the specified domain
        /// </summary>
        /// <param name="domain">The domain to enumerate.</param>
        /// <returns>
        /// A list of links to Group Policy Objects which is read directly from the LDAP database.
        /// </returns>
        public IEnumerable<IGroupPolicyLink> GetGroupPolicyLinks(DomainIdentity domain)
        {
            return GetGroupPolicyLinks(domain, null);
        }

        /// <summary>
        /// Extracts the links to Group Policy Objects in the specified domain
        /// </summary>
        /// <param name="domain">The domain to enumerate.</param>
        /// <param name="dcName">DC to search in (optional).</param>
        /// <returns>
        /// A list of links to Group Policy Objects which is read directly from the LDAP database.
        /// </returns>
        public IEnumerable<IGroupPolicyLink> GetGroupPolicyLinks(DomainIdentity domain, string dcName)
        {
            // Links are searched from the domain root with subtree scope, so domain and OU objects
            // that carry a gPLink are all found beneath it. Site objects live in the configuration
            // partition, which that search does not reach, so CN=Sites below it is searched too.
            string ldapPath = GetLdapPath(dcName, domain.DistinguishedName.Value);
            string sitesPath;
            using (var rootDse = DirectoryServicesFactory.CreateDirectoryEntry(GetLdapPath(dcName, "RootDSE")))
            {
                sitesPath = GetLdapPath(dcName, "CN=Sites," + rootDse.Properties["configurationNamingContext"].ToString());
            }

            // Only objects with a non-empty gPLink match, and only gPLink and objectCategory are
            // loaded for each result.
            var searcher = DirectoryServicesFactory.CreateSearcher(
                ldapPath,
                "(&(|(objectCategory=domain)(objectCategory=organizationalUnit)(objectCategory=site))(gPLink=*))",
                new[] { "gPLink", "objectCategory" },
                System.DirectoryServices.SearchScope.Subtree);

            var sitesSearcher = DirectoryServicesFactory.CreateSearcher(
                sitesPath,
                "(&(objectCategory=site)(gPLink=*))",
                new[] { "gPLink", "objectCategory" },
                System.DirectoryServices.SearchScope.Subtree);

            var result = new List<IGroupPolicyLink>();
            foreach (var directoryObject in searcher.FindAll().Concat(sitesSearcher.FindAll()))
            {
                var path = directoryObject.Path;
                var gpLinks = directoryObject.Properties["gPLink"].ToString();
                var categoryString = directoryObject.Properties["objectCategory"].ToString();
                // objectCategory holds the schema distinguished name; any category that is neither
                // Domain-DNS nor Organizational-Unit is classed as a Site, so an unexpected value is
                // silently treated as a site link.
                var category = (categoryString.StartsWith("CN=Domain-DNS,", StringComparison.OrdinalIgnoreCase)
                                   ? LinkType.Domain
                                   : categoryString.StartsWith("CN=Organizational-Unit,", StringComparison.OrdinalIgnoreCase) ? LinkType.OrganizationalUnit : LinkType.Site);

                // One link is produced per GUID in gPLink, so an object that links three policies
                // yields three GroupPolicyLink entries sharing the same path and type.
                var guids = ExtractGpoGuids(gpLinks);
                foreach (var guid in guids)
                {
                    result.Add(new GroupPolicyLink(path, guid, category));
                }
            }

            return result;
        }

        #endregion

        #region Methods

        private static string GetLdapPath(string dcName, string distinguishedName)
        {
            return !string.IsNullOrEmpty(dcName) ?
                    "LDAP://" + dcName + "/" + distinguishedName 
                    :
                    "LDAP://" + distinguishedName;
        }

        /// <summary>
        /// Creates the group policy searcher.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="dcNamePart">The DC name (Part of DC name). Leave empty for enumeration</param>
        /// <returns>
        /// A searcher searching the domain according to the filter.
        /// </returns>
        private static IDirectorySearcher CreateGroupPolicySearcher(DomainIdentity domain, string filter, string dcNamePart)
        {
            // Policy containers live under CN=Policies,CN=System of the domain, e.g.
            // "CN=Policies,CN=System,DC=corp,DC=local".
            string gpoSuffix = "CN=Policies,CN=System," + domain.DistinguishedName.Value;

            string path = GetLdapPath(dcNamePart, gpoSuffix);

            // CreateGroupPolicyObject reads only these attributes from each search result, so a
            // new attribute used there must be added to this list too.
            var properties = new[]
            {
                "cn", 
                "displayName", 
                "gPCFileSysPath", 
                "gPCUserExtensionNames",
                "gPCMachineExtensionNames",
                "versionNumber"
            };

            var searcher = DirectoryServicesFactory.CreateSearcher(path, filter, properties, System.DirectoryServices.SearchScope.OneLevel);
            return searcher;
        }

        /// <summary>
        /// Validates that the specified <see cref="IDirectoryEntry" /> instance represents a valid Group Policy Object.
        /// </summary>
        /// <param name="directoryEntry">Directory entry object.</param>
        /// <returns>True if the <see cref="IDirectoryEntry" /> instance represents a valid Group Policy Object, otherwise false.</returns>
        private static bool IsValidGroupPolicy(IDirectoryEntry directoryEntry)
        {
            // cn is not checked here, yet CreateGroupPolicyObject needs it as a GUID; the
            // extension attributes may be absent and are left out of the check.
            return directoryEntry.Properties.Contains("displayName") &&
                   directoryEntry.Properties.Contains("gPCFileSysPath") &&
                   directoryEntry.Properties.Contains("versionNumber");
        }

        /// <summary>
        /// Creates a group policy object given the specified <see cref="IDirectoryEntry"/> instance.
        /// </summary>
        /// <param name="directoryEntry">Directory entry object.</param>
        /// <returns>Group policy object.</returns>
        private static IGroupPolicyObject CreateGroupPolicyObject(IDirectoryEntry directoryEntry)
        {
            string displayName = directoryEntry.Properties["displayName"].ToString();
            string filePath = directoryEntry.Properties["gPCFileSysPath"].ToString();
            string name = directoryEntry.Properties["cn"].ToString();
            // These properties May not exist for GPOs
            var userExtensions = (string)directoryEntry.Properties["gPCUserExtensionNames"];
            var machineExtensions = (string)directoryEntry.Properties["gPCMachineExtensionNames"];

            var temp = directoryEntry.Properties["versionNumber"];
            // The version may come back as an int or as its string form; anything else fails in
            // int.Parse.
            int version = temp is int ? (int)temp : int.Parse((string)directoryEntry.Properties["versionNumber"]);
            // The cn holds the GUID in braces, which the Guid constructor accepts; a cn that is
            // not a GUID throws FormatException.
            var guid = new Guid(name);

            return new GroupPolicyObject(guid, displayName, directoryEntry.Path, filePath, version, machineExtensions, userExtensions);
        }

        /// <summary>
        /// Extracts the GPO GUIDs from the string. This is quick and dirty - use verified strings only
        /// </summary>
        /// <param name="gpLinks">The gPLinks string to extract GUIDs from.</param>
        /// <returns>A IEnumerable of GUIDs</returns>
        private static IEnumerable<Guid> ExtractGpoGuids(string gpLinks)
        {
            var parts = gpLinks.Split('[');
            foreach (var part in parts)
            {
                // As the links are not guaranteed to be stored with a leading [, skip strings that are too short.
                if (part.Length <= 1) continue;
                int pos1 = part.IndexOf('{');
                int pos2 = part.IndexOf('}');
                // This takes the first brace-enclosed run in each piece, braces included; a piece
                // holding no '{' or '}' makes Substring throw.
                string guidString = part.Substring(pos1, pos2 - pos1 + 1);
                Guid guid = new Guid(guidString);
                yield return guid;
            }
        }

        #endregion
    }
}
