using System.Globalization;
using System.Security.AccessControl;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyInfo
    {
        public string Path { get; private set; }

        public string DisplayName { get; private set; }
        
        public string SysVolPath { get; private set; }

        public RawSecurityDescriptor SecurityDescriptor { get; set; }

        public string DistinguishedName
        {
            get { return Path.Substring(7); }
        }

        /// <summary>Initializes a new <see cref="GroupPolicyInfo"/>.</summary>
        /// <param name="path">Path to the GPO object.</param>
        /// <param name="securityDescriptor">Security descriptor as byte array.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="sysVolPath">The SYSVOL path.</param>
        public GroupPolicyInfo(string path, byte[] securityDescriptor, string displayName, string sysVolPath)
        {
            // A null descriptor leaves SecurityDescriptor null instead of throwing.
            if (securityDescriptor != null)
                SecurityDescriptor = new RawSecurityDescriptor(securityDescriptor, 0);
            Path = path;
            DisplayName = displayName;
            SysVolPath = sysVolPath;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", DisplayName, Path);
        }
    }
}
