/*
 * Holds one share permission entry, pairing a domain and account name with a
 * Share.SharePermissions value and an AllowOrDeny flag.
 */
using Dalnovik.Reflection;

namespace Dalnovik.Net
{
    public class SharePermissionEntry
    {
        /// <summary>
        /// The defaults are AllowOrDeny true and both names empty rather than null, while
        /// Permission stays at its enum default.
        /// </summary>
        public SharePermissionEntry()
        {
            AllowOrDeny = true;
            UserOrGroupName = string.Empty;
            DomainName = string.Empty;
        }

        public SharePermissionEntry(string domain, string accountName, Share.SharePermissions desiredPermission, bool alloworDenyPermission)
        {
            DomainName = domain;
            UserOrGroupName = accountName;
            Permission = desiredPermission;
            AllowOrDeny = alloworDenyPermission;
        }

        public string DomainName { get; set; }
        public string UserOrGroupName { get; set; }
        public Share.SharePermissions Permission { get; set; }
        public bool AllowOrDeny { get; set; }
    }
}
