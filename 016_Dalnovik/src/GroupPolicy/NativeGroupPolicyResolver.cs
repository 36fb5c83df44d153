namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Text;

    /// <summary>
    /// Calculates which user and computer policy is assigned to users and computers
    /// </summary>
    public class NativeGroupPolicyResolver : IUserGroupPolicyResolver, IDisposable
    {
        /// <summary>
        /// The domain DN.
        /// </summary>
        private readonly string _domainDn;

        /// <summary>
        /// The GPO extension guid.
        /// </summary>
        private readonly string _extensionGuid;

        /// <summary>
        /// A string buffer for unmanaged code interop.
        /// </summary>
        private readonly StringBuilder _file = new StringBuilder(256);

        /// <summary>
        /// A string buffer for unmanaged code interop.
        /// </summary>
        private readonly StringBuilder _dn = new StringBuilder(256);

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeGroupPolicyResolver"/> class.
        /// </summary>
        /// <param name="domainDn">The domain DN.</param>
        /// <param name="extensionGuid">The extension GUID.</param>
        public NativeGroupPolicyResolver(string domainDn, Guid extensionGuid)
        {
            _domainDn = domainDn;
            // The GUID is kept in braced form because the native calls take it as a string.
            _extensionGuid = extensionGuid.ToString("B");
            // The native side preloads the domain's policies for this extension once here; Dispose
            // unloads them.
            NativeMethods.PreLoadGroupPolicyObjects(domainDn, extensionGuid.ToString("B"));
        }

        /// <summary>
        /// Gets the user policy (if any) in the domain.
        /// </summary>
        /// <param name="userDistinguishedName">DN of the utilized user.</param>
        /// <returns>The applied group policy information, or null if none could be resolved.</returns>
        public GroupPolicyInfo GetUserGroupPolicyInfo(string userDistinguishedName)
        {
            // Both buffers are shared by every call, so an instance must not be used from more
            // than one thread at once, and results longer than 256 characters depend on how the
            // native code handles the capacity.
            int success = NativeMethods.GetUserPolicy(_domainDn, _extensionGuid, userDistinguishedName, _dn, _dn.Capacity, _file, _file.Capacity);
            // A return of 0 means success; the DN buffer is turned into an LDAP path, and the two
            // null arguments leave those GroupPolicyInfo fields unset.
            return success == 0 ? new GroupPolicyInfo("LDAP://" + _dn.ToString(), null, null, _file.ToString()) : null;
        }

        /// <summary>
        /// Gets the user policies (if any) in the domain.
        /// </summary>
        /// <param name="userDistinguishedNames">DNs of the utilized users.</param>
        /// <returns>The applied group policy information per user, null where none could be resolved.</returns>
        public GroupPolicyInfo[] GetUserGroupPolicyInfo(string[] userDistinguishedNames)
        {
            GroupPolicyInfo[] groupPolicyInfoResult = new GroupPolicyInfo[userDistinguishedNames.Length];
            for (int i = 0; i < userDistinguishedNames.Length; i++)
            {
                string dn = userDistinguishedNames[i];
                int success = NativeMethods.GetUserPolicy(_domainDn, _extensionGuid, dn, _dn, _dn.Capacity, _file, _file.Capacity);
                // Unlike the single-user overload, a successful call that leaves an empty DN is
                // reported as null for that user.
                groupPolicyInfoResult[i] = success == 0 && _dn.Length > 0 ? new GroupPolicyInfo("LDAP://" + _dn.ToString(), null, null, _file.ToString()) : null;
            }
            
            return groupPolicyInfoResult;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            NativeMethods.Unload();
        }
    }
}
