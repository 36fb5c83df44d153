/*
 * Finds, for a given user, which group policy object carrying a given client-side extension
 * applies to them, by querying a domain controller over LDAP. The constructor connects, reads the
 * domain's naming context and loads once every GPO under the domain's policies container whose
 * user extension list names the extension GUID, keyed by upper-cased path. GetAffectingPolicy then
 * reads the user's SID and token group SIDs, walks the scope-of-management parts of the user's
 * name, follows each enabled link to a loaded GPO the user may apply by its DACL, and keeps the
 * last match unless a forced link returns at once. Scope-of-management lookups are cached per
 * distinguished name for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyResolver : IUserGroupPolicyResolver, IDisposable
    {
        /// <summary>
        /// Compared with the object type GUID of object ACEs in HasUserRightsToApplyGpo.
        /// </summary>
        private static readonly Guid ApplyGroupPolicyGuid = new Guid(0xEDACFD8F, 0xFFB3, 0x11D1, 0xB4, 0x1D, 0x0, 0xA0, 0xC9, 0x68, 0xF9, 0x39);
        /// <summary>
        /// A DACL entry whose SID string equals either of these two constants counts as matching
        /// every user.
        /// </summary>
        private const string EveryoneSid = "S-1-1";
        private const string AuthenticatedUsersSid = "S-1-5-11";
        /// <summary>
        /// These three masks OR together to 0x20014; an allow or deny ACE counts toward listing the
        /// object when its access mask shares any bit with that value.
        /// </summary>
        private const int ADListChildren = 4;
        private const int ADReadProperty = 16;
        private const int StandardRightsRead = (0x00020000);
        private readonly string _domainController;
        private readonly Guid _extensionGuid;
        private readonly IDictionary<string, GroupPolicyInfo> _gpoDictionary;
        private readonly LdapConnection _ldapConnection;
        private readonly string _domainDn;
        /// <summary>
        /// Keyed by distinguished name and never cleared, so link changes made after a lookup are
        /// not seen by this instance.
        /// </summary>
        private readonly IDictionary<string, ScopeOfManagement> _somCache = new Dictionary<string, ScopeOfManagement>();

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPolicyResolver"/> class.
        /// </summary>
        /// <param name="domainController">IP or DNS name of domain controller</param>
        public GroupPolicyResolver(string domainController, Guid extensionGuid)
        {
            // The connection must exist before GetDomainDn runs, and the domain DN before the GPO
            // search; the GPO set is loaded only here and not refreshed.
            _ldapConnection = new LdapConnection(domainController);
            _domainController = domainController;
            _domainDn = GetDomainDn();
            _extensionGuid = extensionGuid;
            _gpoDictionary = GetExtensionGpoInfos(_domainDn, _extensionGuid);
        }

        /// <summary>
        /// Gets the default naming context of the domain.
        /// </summary>
        private string GetDomainDn()
        {
            // An empty base with base scope reads the directory's root entry, which carries
            // defaultNamingContext.
            SearchResponse response = (SearchResponse)_ldapConnection.SendRequest(new SearchRequest("", (string)null, SearchScope.Base, new[] { "defaultNamingContext", }));
            return (string)response.Entries[0].Attributes["defaultNamingContext"][0];
        }

        /// <summary>
        /// Gets all GPO's which have a CSE registered in the specified domain.
        /// </summary>
        /// <param name="domain">Domain in form CN=example,CN=com.</param>
        /// <param name="extensionGuid">GUID of the extension.</param>
        public IDictionary<string, GroupPolicyInfo> GetExtensionGpoInfos(string domain, Guid extensionGuid)
        {
            // The option value 1 excludes GPOs whose flags attribute has bit 1 set, and only
            // gPCUserExtensionNames is searched for the GUID.
            var groupPolicyInfos = GetExtensionGroupPolicyObjects(domain, extensionGuid, 1, "gPCUserExtensionNames");
            var dictionary = new Dictionary<string, GroupPolicyInfo>();

            // Keys are upper-cased so the lookup in GetAffectingPolicy, which also upper-cases
            // link paths, ignores case; Dictionary.Add throws on a duplicate key.
            foreach (var groupPolicyInfo in groupPolicyInfos)
                dictionary.Add(groupPolicyInfo.Path.ToUpperInvariant(), groupPolicyInfo);

            return dictionary;
        }

        /// <summary>
        /// Gets the GPO which is in effect for the specified user.
        /// </summary>
        /// <param name="userDistinguishedName">Distinguished name of the user to query.</param>
        public GroupPolicyInfo GetUserGroupPolicyInfo(string userDistinguishedName)
        {
            return GetAffectingPolicy(userDistinguishedName, _gpoDictionary);
        }

        /// <summary>
        /// Gets the GPO which is in effect for the specified users.
        /// If a user is not located the array item for that user will be null.
        /// </summary>
        /// <param name="userDistinguishedNames">Array of Distinguished names of the users to query.</param>
        public GroupPolicyInfo[] GetUserGroupPolicyInfo(string[] userDistinguishedNames)
        {
            // One slot per input name, in the same order; a slot stays null when the user is not
            // found or no GPO applies.
            var groupPolicyInfos = new GroupPolicyInfo[userDistinguishedNames.Length];

            for (var i = 0; i < userDistinguishedNames.Length; i++)
            {
                var userDistinguishedName = userDistinguishedNames[i];
                // An InvalidDataException from GetUserSecurityInfo, raised when the user entry is
                // missing, leaves that slot null and moves on; any other exception ends the whole
                // call.
                try
                {
                    var pol = GetAffectingPolicy(userDistinguishedName, _gpoDictionary);
                    groupPolicyInfos[i] = pol;
                }
                catch (InvalidDataException) // User was not found on the Domain Controller. Assume that he/she does not have a Caltafen policy applied.
                { }
            }

            return groupPolicyInfos;
        }

        /// <summary>
        /// Gets the group policy information which affects a specific user or computer.
        /// </summary>
        /// <param name="userDistinguishedName">The distinguished name of the user or computer whose causality to determine.</param>
        /// <param name="gpoDict">Dictionary of GPO's, from which the checked will be done.</param>
        /// <returns>A GroupPolicyInfo object representing the policy which overrides any other policies which may apply.</returns>
        private GroupPolicyInfo GetAffectingPolicy(string userDistinguishedName, IDictionary<string, GroupPolicyInfo> gpoDict)
        {
            // Reading the user first means a missing user throws before any scope of management is
            // fetched.
            var userSecurityInfo = GetUserSecurityInfo(userDistinguishedName);

            GroupPolicyInfo result = null;

            // Each part of the user's name is treated as a scope of management; a GPO picked in a
            // part visited later replaces the result from earlier ones.
            foreach (var somPath in ScopeOfManagement.GetDisinguishedNameParts(userDistinguishedName))
            {
                var som = GetScopeOfManagement(somPath);

                // Blocking inheritance discards what earlier scopes selected, but links in this
                // scope and in later ones still count.
                if (som.BlockInHeritance)
                    result = null;

                // Within one scope the last usable link wins; links to A (usable), B (disabled)
                // and C (usable) leave C as the result.
                foreach (var link in som.Links)
                {
                    if (link.IsDisabled)
                        continue;

                    GroupPolicyInfo currentGpo;
                    // Links to GPOs outside the loaded set, that is without the extension or
                    // excluded by flags, are skipped.
                    if (!gpoDict.TryGetValue(link.GpoPath.ToUpperInvariant(), out currentGpo))
                        continue;

                    if (!HasUserRightsToApplyGpo(currentGpo, userSecurityInfo))
                        continue;

                    // A forced link ends the search at once, so later scopes, including ones that
                    // block inheritance, cannot replace it.
                    if (link.IsForced)
                        return currentGpo;

                    result = currentGpo;
                }
            }

            return result;
        }

        private UserSecurityInfo GetUserSecurityInfo(string userDistinguishedName)
        {
            // A base-scope search on the user's own DN with an objectCategory=user filter; an
            // object of another category yields no entries and so counts as not found.
            var request = new SearchRequest(userDistinguishedName, "(objectCategory=user)", SearchScope.Base, "objectSid", "tokenGroups");
            SearchResponse response;
            try
            {
                response = (SearchResponse)_ldapConnection.SendRequest(request);
            }
            catch (DirectoryOperationException e)
            {
                // A nonexistent DN becomes InvalidDataException, which the array overload treats
                // as user not found; other directory errors propagate unchanged.
                if (e.Response != null && e.Response.ResultCode == ResultCode.NoSuchObject)
                    throw new InvalidDataException("User not found.", e);
                throw;
            }
            if (response.Entries.Count == 0)
                throw new InvalidDataException("User not found.");
            var tokenGroups = response.Entries[0].Attributes["tokenGroups"];
            // Read returns null when objectSid is absent, which the check below turns into
            // InvalidDataException.
            var sidBytes = response.Entries[0].Attributes["objectSid"].Read<byte[]>();

            var userGroupSids = GetUserGroupSids(tokenGroups);
            if (sidBytes == null)
                throw new InvalidDataException("objectSid is null.");
            // The string form of the SID is kept because DACL entries are compared by their string
            // SIDs.
            var userSid = new SecurityIdentifier(sidBytes, 0).Value;

            return new UserSecurityInfo(userSid, userGroupSids);
        }

        private static HashSet<string> GetUserGroupSids(DirectoryAttribute tokenGroups)
        {
            var sids = new HashSet<string>();

            // A missing tokenGroups attribute gives an empty set, leaving only the user's own SID
            // and the two constant SIDs to match.
            if (tokenGroups != null)
            {
                try
                {
                    // Each tokenGroups value is a binary SID; a COMException during enumeration
                    // returns the SIDs gathered up to that point.
                    foreach (byte[] sidBytes in tokenGroups)
                        sids.Add(new SecurityIdentifier(sidBytes, 0).Value);
                }
                catch (COMException)
                {
                    // The COMExceptions are caught and suppressed intentionally!
                    // It seems to work without the tokenGroups.
                    return sids;
                }
            }

            return sids;
        }

        /// <summary>
        /// Checks if a User should have the right to apply this CSE,
        /// by checking the security descriptors of the CSE registration.
        /// </summary>
        /// <returns>True if the user has rights to apply this CSE.</returns>
        private static bool HasUserRightsToApplyGpo(GroupPolicyInfo info, UserSecurityInfo userSecurityInfo)
        {
            // The list flags reflect only the most recent matching read or list ACE, while each
            // apply flag becomes true once any matching object ACE of its kind is seen and stays
            // true.
            bool userAllowsListObject = false;
            bool userDeniesListObject = false;
            bool userAllowsApplyGpo = false;
            bool userDeniesApplyGpo = false;
            bool result = false;

            RawAcl discretionaryAcl = info.SecurityDescriptor.DiscretionaryAcl;

            // Entries are read in DACL order, and the loop stops as soon as either deny flag is
            // set, so later entries are not examined.
            foreach (var discretionaryAce in discretionaryAcl)
            {
                switch (discretionaryAce.AceType)
                {
                    case AceType.AccessAllowed:
                    case AceType.AccessDenied:
                        var commonAce = (CommonAce)discretionaryAce;
                        var aceSecurityIdentifier = commonAce.SecurityIdentifier.Value;

                        // Each matching ACE overwrites both list flags: an allow sets allow true
                        // and deny false, a deny does the opposite.
                        if ((commonAce.AccessMask & (ADListChildren | ADReadProperty | StandardRightsRead)) != 0 && userSecurityInfo.MatchesUserOrUserGroups(aceSecurityIdentifier))
                        {
                            userAllowsListObject = discretionaryAce.AceType == AceType.AccessAllowed;
                            userDeniesListObject = discretionaryAce.AceType == AceType.AccessDenied;
                        }
                        break;
                    case AceType.AccessAllowedObject:
                    case AceType.AccessDeniedObject:
                        var objectAce = (ObjectAce)discretionaryAce;
                        var aceObjectGuid = GetObjectGuid(objectAce);

                        // Only object ACEs whose GUID from GetObjectGuid equals
                        // ApplyGroupPolicyGuid and whose SID matches the user count; other ACE
                        // types fall through the switch untouched.
                        if (aceObjectGuid == ApplyGroupPolicyGuid && userSecurityInfo.MatchesUserOrUserGroups(objectAce.SecurityIdentifier.Value))
                        {
                            if (discretionaryAce.AceType == AceType.AccessAllowedObject)
                                userAllowsApplyGpo = true;
                            else
                                userDeniesApplyGpo = true;
                        }
                        break;
                }

                if (userDeniesListObject || userDeniesApplyGpo)
                    break;
            }

            // True only when the list flag and the apply flag are both allowed as they stand when
            // the loop ends; for example, read allowed to Authenticated Users plus apply allowed
            // to a group in the user's token gives true.
            if (userAllowsListObject)
            {
                if (userAllowsApplyGpo)
                    result = true;
            }

            return result;
        }

        private static Guid GetObjectGuid(ObjectAce ace)
        {
            ObjectAceFlags flags = ace.ObjectAceFlags;
            // With both type flags set this returns the inherited object type rather than the
            // object type; in every other case it returns ObjectAceType.
            if (IsAceFlagSet(flags, ObjectAceFlags.InheritedObjectAceTypePresent)
                && IsAceFlagSet(flags, ObjectAceFlags.ObjectAceTypePresent))
            {
                return ace.InheritedObjectAceType;
            }

            return ace.ObjectAceType;
        }

        private static bool IsAceFlagSet(ObjectAceFlags flags, ObjectAceFlags flag)
        {
            return ((flags & flag) == flag);
        }

        private ScopeOfManagement GetScopeOfManagement(string dn)
        {
            ScopeOfManagement som;

            // Cached entries are returned without a directory call.
            if (_somCache.TryGetValue(dn, out som))
                return som;

            var request = new SearchRequest(dn, (string)null, SearchScope.Base, "gpLink", "gpOptions");

            var response = (SearchResponse)_ldapConnection.SendRequest(request);

            var gpLink = response.Entries[0].Attributes["gpLink"];
            var gpOptions = response.Entries[0].Attributes["gPOptions"];

            // A missing gpLink attribute gives a null link string and a missing options attribute
            // gives 0; Entries[0] is read directly, so the base DN must exist.
            som = new ScopeOfManagement(dn, gpLink.Read<string>(), gpOptions.ReadInt32(0));
            //Never cache CN=Default-First-Site-Name which we use to check for Sites.
            if (!dn.StartsWith("CN="))
                _somCache.Add(dn, som);

            return som;
        }

        private IEnumerable<GroupPolicyInfo> GetExtensionGroupPolicyObjects(string domainDistinguishedName, Guid extensionGuid, int gpoOption, string gpoAttributeName)
        {
            // GPO containers are searched one level below the policies container, for example
            // CN=Policies,CN=System,DC=example,DC=com.
            var extensionName = "CN=Policies,CN=System," + domainDistinguishedName;
            // The "B" format puts the GUID in braces, so the filter is a substring match on the
            // braced GUID anywhere in the named attribute.
            var filter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=groupPolicyContainer)({0}=*{1}*))", gpoAttributeName, extensionGuid.ToString("B"));

            var request = new SearchRequest(extensionName, filter, SearchScope.OneLevel,
                "displayName", "gPCFileSysPath", "flags", "nTSecurityDescriptor");

            // The control limits the returned nTSecurityDescriptor to its DACL, the only part
            // HasUserRightsToApplyGpo reads.
            request.Controls.Add(new SecurityDescriptorFlagControl { SecurityMasks = SecurityMasks.Dacl });

            var response = (SearchResponse)_ldapConnection.SendRequest(request);

            return response.Entries.Cast<SearchResultEntry>()
                .Where(gpoEntry => (gpoEntry.Attributes["flags"].ReadInt32(0) & gpoOption) != gpoOption)
                .Select(gpoEntry => new GroupPolicyInfo(
                    "LDAP://" + gpoEntry.DistinguishedName,
                    gpoEntry.Attributes["nTSecurityDescriptor"].Read<byte[]>(),
                    gpoEntry.Attributes["displayName"].Read<string>(),
                    gpoEntry.Attributes["gPCFileSysPath"].Read<string>()));
        }

        public void Dispose()
        {
            // After this the resolver can no longer query the directory.
            _ldapConnection.Dispose();
        }

        /// <summary>
        /// Holds one user's SID and group SIDs for matching against DACL entries.
        /// </summary>
        private sealed class UserSecurityInfo
        {
            private readonly string _userSid;
            private readonly ICollection<string> _userGroupSids;

            public UserSecurityInfo(string userSid, ICollection<string> userGroupSids)
            {
                _userSid = userSid;
                _userGroupSids = userGroupSids;
            }

            public bool MatchesUserOrUserGroups(string sid)
            {
                // A null SID never matches; otherwise it matches either constant SID, the user's
                // own SID or any token group SID.
                return sid != null
                    && (sid == EveryoneSid
                    || sid == AuthenticatedUsersSid
                    || sid == _userSid
                    || _userGroupSids.Contains(sid));
            }
        }
    }

    internal static class DirectoryAttributeExtensions
    {
        /// <summary>
        /// Only the first value is read, parsed with int.Parse, so a non-numeric value throws
        /// FormatException.
        /// </summary>
        public static int ReadInt32(this DirectoryAttribute entry, int defaultValue)
        {
            return entry == null ? defaultValue : int.Parse((string)entry[0]);
        }

        /// <summary>
        /// Returns the first value cast to T, or default(T) when the attribute is missing; a value
        /// of another type throws InvalidCastException.
        /// </summary>
        public static T Read<T>(this DirectoryAttribute entry)
        {
            return entry == null ? default(T) : (T)entry[0];
        }
    }
}
