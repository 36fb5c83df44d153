/*
 * Finds Group Policy containers in Active Directory over LDAP and turns each returned entry into a
 * GroupPolicyObject. Each public loader only builds an LDAP filter string and passes it to a
 * shared search under CN=Policies,CN=System of the domain. The filter can match all GPOs, GPOs
 * that name a client extension in the user or computer list, one GPO by its GUID, or GPOs by
 * display name. Entries that lack any required attribute are logged and dropped, and the rest are
 * read by CreateGpoInstance. A GPO can also be loaded directly by distinguished name or LDAP path,
 * and then the domain controller comes from the path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;
using Dalnovik.ActiveDirectory;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    internal class GpoSearchHelper
    {
        /// <summary>
        /// LDAP attribute names read from each groupPolicyContainer entry; "name" is matched
        /// against the GPO GUID written in braces.
        /// </summary>
        private const string Attribute_Id = "name";
        private const string Attribute_Name = "displayName";
        private const string Attribute_FilePath = "gPCFileSysPath";
        private const string Attribute_UserExtensions = "gPCUserExtensionNames";
        private const string Attribute_ComputerExtensions = "gPCMachineExtensionNames";
        private const string Attribute_VersionNumber = "versionNumber";
        private const string Attribute_SecurityDescriptor = "nTSecurityDescriptor";

        /// <summary>
        /// Both filters use Active Directory's bitwise-AND matching rule on the flags attribute, so
        /// an entry matches only when bit 1 (user filter) or bit 2 (computer filter) is clear; GPOs
        /// with that bit set are left out of extension searches.
        /// </summary>
        private const string UserPartEnabledFilter = "(!(flags:1.2.840.113556.1.4.803:=1))";
        private const string ComputerPartEnabledFilter = "(!(flags:1.2.840.113556.1.4.803:=2))";
        private const string IsGpoFilter = "(objectCategory=groupPolicyContainer)";

        /// <summary>
        /// Attributes a GPO entry must carry to pass IsValidGpo.
        /// </summary>
        private static IEnumerable<string> RequiredAttributes
        {
            get
            {
                yield return Attribute_Id;
                yield return Attribute_Name;
                yield return Attribute_FilePath;
                yield return Attribute_VersionNumber;
                yield return Attribute_SecurityDescriptor;
            }
        }

        /// <summary>
        /// Everything requested from the directory: the required set followed by both extension
        /// lists, which CreateGpoInstance reads but which an entry may lack.
        /// </summary>
        private static IEnumerable<string> AllAttributes
        {
            get
            {
                foreach (var attribute in RequiredAttributes)
                {
                    yield return attribute;
                }

                yield return Attribute_UserExtensions;
                yield return Attribute_ComputerExtensions;
            }
        }


        /// <summary>
        /// True only when every required attribute is present; otherwise the entry's DN and the
        /// required names are logged and the entry is rejected, so one bad entry does not stop a
        /// whole search.
        /// </summary>
        private static bool IsValidGpo(SearchResultEntry searchResult)
        {
            if (RequiredAttributes.All(attributeName => searchResult.Attributes.Contains(attributeName)))
            {
                return true;
            }

            Tracer.Log("The GPO entry {0} is invalid. One or more of the required attributes are missing {1}", searchResult.DistinguishedName, string.Join(", ", RequiredAttributes.ToArray()));
            return false;
        }

        public IEnumerable<GroupPolicyObject> LoadGpos(string domainName, string dcName)
        {
            // With no arguments the extension filter reduces to
            // "(&(objectCategory=groupPolicyContainer))", which matches every GPO under the
            // policies container.
            return LoadGpos(domainName, dcName, ConstructGpoExtensionFilter());
        }

        public IEnumerable<GroupPolicyObject> LoadUserGpos(string domainName, string dcName, Guid extensionGuid, Guid? snapInGuid)
        {
            // snapInGuid is optional; when it is given, both GUIDs must appear in the user
            // extension list.
            return LoadGpos(domainName, dcName, ConstructGpoUserExtensionFilter(extensionGuid, snapInGuid));
        }

        public IEnumerable<GroupPolicyObject> LoadComputerGpos(string domainName, string dcName, Guid extensionGuid, Guid? snapInGuid)
        {
            return LoadGpos(domainName, dcName, ConstructGpoComputerExtensionFilter(extensionGuid, snapInGuid));
        }

        public GroupPolicyObject LoadGpo(string domainName, string dcName, Guid gpoId)
        {
            // The "B" format writes the GUID in braces, as the name attribute is matched here.
            // Returns null when no valid entry matches.
            var objectGuidPart = string.Format("(name={0})", gpoId.ToString("B"));
            var filter = string.Format("(&{0}{1})", IsGpoFilter, objectGuidPart);

            return LoadGpos(domainName, dcName, filter)
                .FirstOrDefault();
        }

        public GroupPolicyObject LoadGpo(string distinguishedNameOrLdapPath)
        {
            Tracer.LogEntrance(distinguishedNameOrLdapPath);

            string dcName = null;
            NameDistinguished dn;
            // An LDAP path can carry a server, which becomes the domain controller to query; a
            // plain DN leaves dcName null.
            if (NameLdapPath.IsValidFormat(distinguishedNameOrLdapPath))
            {
                var ldap = new NameLdapPath(distinguishedNameOrLdapPath);
                dcName = ldap.GetDomainController();
                dn = ldap.ToDistinguishedName();
            }
            else
            {
                dn = new NameDistinguished(distinguishedNameOrLdapPath);
            }

            var gpoEntry = DirectorySearcher.FindDirectoryObject(dn.Value, AllAttributes.ToArray(), dcName, IsGpoFilter);
            // Unlike the list loaders, the GPO keeps the caller's original string as its path
            // instead of a rebuilt LDAP path.
            var gpo = null != gpoEntry && IsValidGpo(gpoEntry)
                ? CreateGpoInstance(gpoEntry, distinguishedNameOrLdapPath)
                : null;

            return Tracer.LogExit(gpo);
        }

        public IEnumerable<GroupPolicyObject> LoadGposByName(string domainName, string dcName, string gpoName)
        {
            // The name is escaped, then wrapped in wildcards for a substring match; e.g. "Sales
            // (EU)" becomes "(displayName=*Sales \28EU\29*)".
            var gpoNameFilter = string.Format("(displayName=*{0}*)", EscapeFilterValue(gpoName));
            var filter = string.Format("(&{0}{1})", IsGpoFilter, gpoNameFilter);

            return LoadGpos(domainName, dcName, filter);
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP filter value as a backslash plus two
        /// hex digits, as RFC 4515 requires; e.g. "a*b\c" becomes "a\2ab\5cc". Null or empty input
        /// is returned as is.
        /// </summary>
        internal static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Shared search behind every list loader. Results are filtered by IsValidGpo, and each
        /// GPO's path is rebuilt as an LDAP path from its DN and the requested DC. ToList runs the
        /// search at once, so the logged value is the finished list.
        /// </summary>
        private static IEnumerable<GroupPolicyObject> LoadGpos(string domainName, string dcName, string filter)
        {
            Tracer.LogEntrance(domainName, filter);

            var searchRootPath = ConstructSearchRootPath(domainName);
            var groupPolicyObjects = DirectorySearcher
                .FindDirectoryObjects(searchRootPath, AllAttributes.ToArray(), filter, false, dcName)
                .Where(gpoEntry => IsValidGpo(gpoEntry))
                .Select(gpoEntry => CreateGpoInstance(gpoEntry, new NameDistinguished(gpoEntry.DistinguishedName).ToLdapPath(dcName).Value))
                .ToList();

            return Tracer.LogExit(groupPolicyObjects);
        }

        private static string ConstructSearchRootPath(string domainName)
        {
            Tracer.LogEntrance(LogLevels.Verbose, domainName);
            // A null or empty domain falls back to the current user's domain; e.g. a domain with
            // DN "DC=example,DC=com" gives "CN=Policies,CN=System,DC=example,DC=com".
            var domain = string.IsNullOrEmpty(domainName)
                ? DomainIdentity.FromCurrentUser()
                : new DomainIdentity(domainName);

            return Tracer.LogExit(LogLevels.Verbose, "CN=Policies,CN=System," + domain.DistinguishedName.Value);
        }

        private static string ConstructGpoUserExtensionFilter(Guid extensionGuid, Guid? snapInGuid)
        {
            return ConstructGpoExtensionFilter(extensionGuid, snapInGuid, Attribute_UserExtensions, UserPartEnabledFilter);
        }

        private static string ConstructGpoComputerExtensionFilter(Guid extensionGuid, Guid? snapInGuid)
        {
            return ConstructGpoExtensionFilter(extensionGuid, snapInGuid, Attribute_ComputerExtensions, ComputerPartEnabledFilter);
        }

        /// <summary>
        /// Each given GUID adds a wildcard clause on the extension attribute, so the GUID may sit
        /// anywhere in its value. E.g. user extension E with no snap-in gives
        /// "(&amp;(objectCategory=groupPolicyContainer)(gPCUserExtensionNames=*{E}*)(!(flags:1.2.840.113556.1.4.803:=1)))".
        /// With both GUIDs null the attribute name is unused.
        /// </summary>
        private static string ConstructGpoExtensionFilter(Guid? extensionGuid = null, Guid? snapInGuid = null, string extensionAttributeName = "", string partEnabledFilter = "")
        {
            Tracer.LogEntrance(LogLevels.Verbose, extensionGuid, snapInGuid, extensionAttributeName, partEnabledFilter);

            var extensionGuidPart = extensionGuid.HasValue
                                        ? string.Format("({0}=*{1}*)", extensionAttributeName, extensionGuid.Value.ToString("B"))
                                        : string.Empty;

            var snapInGuidPart = snapInGuid.HasValue
                                     ? string.Format("({0}=*{1}*)", extensionAttributeName, snapInGuid.Value.ToString("B"))
                                     : string.Empty;

            string filter = Tracer.LogExit(LogLevels.Verbose, string.Format("(&{0}{1}{2}{3})", IsGpoFilter, extensionGuidPart, snapInGuidPart, partEnabledFilter));
            return filter;
        }

        /// <summary>
        /// Reads the entry into a GroupPolicyObject and stores the path argument as given. A GUID
        /// that cannot be read becomes Guid.Empty through GetValueOrDefault, and the version read
        /// passes 0 as its default.
        /// </summary>
        private static GroupPolicyObject CreateGpoInstance(SearchResultEntry searchResult, string distinguishedNameOrLdapPath)
        {
            Tracer.LogEntrance(LogLevels.Verbose, searchResult);

            var securityDescriptor = searchResult.ReadSecurityDescriptor(Attribute_SecurityDescriptor);
            var gpoId = searchResult.ReadGuidFromString(Attribute_Id);
            var version = searchResult.ReadInt(Attribute_VersionNumber, 0);
            var gpo = new GroupPolicyObject(
                gpoId.GetValueOrDefault(),
                searchResult.ReadString(Attribute_Name),
                distinguishedNameOrLdapPath,
                searchResult.ReadString(Attribute_FilePath),
                version,
                securityDescriptor,
                searchResult.ReadString(Attribute_ComputerExtensions),
                searchResult.ReadString(Attribute_UserExtensions));

            return Tracer.LogExit(LogLevels.Verbose, gpo); ;
        }
    }
}
