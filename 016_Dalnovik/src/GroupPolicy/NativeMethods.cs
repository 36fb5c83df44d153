/*
 * Declares native entry points. Two come from wldap32: one splits an LDAP distinguished name into
 * its components and the other frees the resulting array. Four come from spgpeng: preloading
 * policy objects, setting a log level, looking up a user's policy paths, and unloading.
 */
namespace Dalnovik.GroupPolicy
{
    using System.Runtime.InteropServices;
    using System.Text;

    internal static class NativeMethods
    {
        // Wldap32
        [DllImport("wldap32.dll", EntryPoint = "ldap_explode_dn", CharSet = CharSet.Auto)]
        internal static extern System.IntPtr LdapExplodeDn(string dn, int notypes);

        /// <summary>
        /// ldap_explode_dn returns a null-terminated array of strings allocated by wldap32, which
        /// must go back through this call once read rather than be freed with Marshal methods. With
        /// CharSet.Auto it binds to the wide-character export on NT, so read its entries as
        /// Unicode.
        /// </summary>
        [DllImport("wldap32.dll", EntryPoint = "ldap_value_free")]
        internal static extern uint LdapValueFree(System.IntPtr ptr);

        // spgpeng
        [DllImport("spgpeng.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void PreLoadGroupPolicyObjects(string host, string extensionGuid);

        /// <summary>
        /// The C# long parameter marshals as a 64-bit value.
        /// </summary>
        [DllImport("spgpeng.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern void SetLogLevel(long logLevel);

        /// <summary>
        /// The result is written into two caller-owned StringBuilders, each passed with its
        /// capacity as the matching length. SetLastError lets the caller read
        /// Marshal.GetLastWin32Error after the call.
        /// </summary>
        [DllImport("spgpeng.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetUserPolicy(string host, string extensionGuid, string userDn, StringBuilder policyLdapPath, int policyLdapPathLen, StringBuilder policySysvolPath, int policySysvolPathLen);

        [DllImport("spgpeng.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern void Unload();
    }
}
