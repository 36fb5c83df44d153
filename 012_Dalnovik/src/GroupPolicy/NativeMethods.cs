/*
 * P/Invoke declarations: the wldap32 pair splits a distinguished name into components and frees
 * the result, while the spgpeng entry points load, query and unload policy data natively.
 */
#region ==[ Using Directives ]==
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;
#endregion

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Static P/Invoke signatures class.
    /// </summary>
    internal static class NativeMethods
    {
        #region wldap32.dll
        /// <summary>
        /// With notypes 0, each component keeps its prefix, such as CN=, which ScopeOfManagement
        /// checks. A zero pointer signals failure.
        /// </summary>
        [DllImport("wldap32.dll", EntryPoint = "ldap_explode_dn", SetLastError = false, CharSet = CharSet.Auto)]
        internal static extern nint LdapExplodeDn(string dn, int notypes);

        /// <summary>
        /// Frees the array from LdapExplodeDn. GetExplodedDn calls it in a finally block after
        /// copying the strings out.
        /// </summary>
        [DllImport("wldap32.dll", EntryPoint = "ldap_value_free", SetLastError = false)]
        internal static extern uint LdapValueFree(nint ptr);
        #endregion

        #region spgpeng.dll
        [DllImport("spgpeng.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void PreLoadGroupPolicyObjects(string host, string extensionGuid);

        [DllImport("spgpeng.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SetLogLevel(long logLevel);

        /// <summary>
        /// The StringBuilders receive the output paths, and each length argument should match its
        /// builder's capacity.
        /// </summary>
        [DllImport("spgpeng.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetUserPolicy(string host, string extensionGuid, string userDn, System.Text.StringBuilder policyLdapPath, int policyLdapPathLen, System.Text.StringBuilder policySysvolPath, int policySysvolPathLen);

        [DllImport("spgpeng.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void Unload();
        #endregion
    }
}
