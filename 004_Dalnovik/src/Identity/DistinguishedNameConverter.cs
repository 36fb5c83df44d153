using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Default implementation of <see cref="IDistinguishedNameConverter"/>.
    /// </summary>
    public class DistinguishedNameConverter : IDistinguishedNameConverter
    {
        /// <summary>
        /// Parses a ldap path or distinguished name and returns a list of all OUs and containers in the path.
        /// </summary>
        /// <param name="distinguishedName">A ldap path or distinguished name. For example "LDAP://OU=TOYS,DC=example,DC=local", or "CN=Computer1,OU=Management,DC=example,DC=local".</param>
        /// <returns>A list of OU and CN names in the ldap path or distinguished name in the order the OUs are specified in the path.</returns>
        public IList<string> GetOuAndContainerNames(string distinguishedName)
        {
            Tracer.LogEntrance(distinguishedName);
            var result = new List<string>();
            // A null or empty name gives an empty list rather than an exception.
            if (!String.IsNullOrEmpty(distinguishedName))
            {
                var nameDn = VerifyDn(distinguishedName);
                var parts = GetExplodedDn(nameDn.Value).ToList();
                // ldap_explode_dn returns components leaf first. Reversing gives root-first order,
                // so "CN=Computer1,OU=Management,DC=example,DC=local" yields "Management",
                // "Computer1".
                parts.Reverse();

                // DC components are left out regardless of case. A component whose value holds
                // another '=' splits into more than two parts and is left out as well.
                result.AddRange(from part in parts
                                select part.Split('=')
                                    into pair
                                    where pair.Length == 2 && !pair[0].Equals("DC", StringComparison.OrdinalIgnoreCase)
                                    select pair[1]);
            }
            return Tracer.LogExit(result);
        }

        /// <summary>
        /// Checks the name for ldap path or distinguished name format.
        /// </summary>
        /// <param name="name">String to check</param>
        /// <returns>True if the name is a ldap path or distinguished name</returns>
        public bool IsValidFormat(string name)
        {
            Tracer.LogEntrance(LogLevels.Verbose, name);
            var result = NameLdapPath.IsValidFormat(name) || NameDistinguished.IsValidFormat(name);
            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        /// <summary>
        /// Takes a ldap path or distinguished name and returns the part which represents the active directory domain.
        /// </summary>
        /// <param name="distinguishedName">Ldap path or distinguished name.</param>
        /// <returns>Domain part of the ldap path or distinguished name</returns>
        public string GetDomainPart(string distinguishedName)
        {
            Tracer.LogEntrance(LogLevels.Verbose, distinguishedName);
            var name = VerifyDn(distinguishedName);
            // The "DC=" match ignores case. "CN=PC1,OU=X,DC=example,DC=local" gives
            // "DC=example,DC=local", and an LDAP path input also gives a plain distinguished name.
            var result = ExplodedDnToString(GetExplodedDn(name.Value).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)));
            return Tracer.LogExit(LogLevels.Verbose, result);
        }

        /// <summary>
        /// Takes a ldap path or distinguished name and returns the part which represents the parent path.
        /// </summary>
        /// <param name="distinguishedName">Ldap path or distinguished name</param>
        /// <returns>Parent ldap path or distinguished name</returns>
        public string GetParent(string distinguishedName)
        {
            Tracer.LogEntrance(distinguishedName);
            var name = VerifyDn(distinguishedName);
            // Drops the leaf, so "CN=PC1,OU=X,DC=example" gives "OU=X,DC=example". A single
            // component gives an empty string.
            var result = ExplodedDnToString(GetExplodedDn(name.Value).Skip(1));
            return Tracer.LogExit(result);
        }

        /// <summary>
        /// Takes a ldap path or distinguished name and returns the name in it.
        /// </summary>
        /// <param name="distinguishedName">Ldap path or distinguished name</param>
        /// <returns>Name in the ldap path or distinguished name</returns>
        public string GetName(string distinguishedName)
        {
            Tracer.LogEntrance(distinguishedName);
            var name = VerifyDn(distinguishedName);
            // First throws InvalidOperationException when no component comes back. tokens[1] is
            // the text between the first and second '='.
            var parts = GetExplodedDn(name.Value).First();
            var tokens = parts.Split('=');
            return Tracer.LogExit(tokens[1]);
        }

        private static string ExplodedDnToString(IEnumerable<string> parts)
        {
            Tracer.LogEntrance(LogLevels.Verbose, parts);
            return Tracer.LogExit(LogLevels.Verbose, String.Join(",", parts.ToArray()));
        }

        private static NameDistinguished VerifyDn(string name)
        {
            // Every public method works on a plain distinguished name; LDAP paths are converted
            // here first.
            return NameLdapPath.IsValidFormat(name) ? new NameLdapPath(name).ToDistinguishedName() : new NameDistinguished(name);
        }
    
        private static IEnumerable<string> GetExplodedDn(String value)
        {
            var result = new List<string>();
            // notypes 0 keeps the "TYPE=" prefix on each component, which the callers split on.
            // The result is a null-terminated array of string pointers owned by wldap32 and
            // released only through ldap_value_free.
            var explodePtr = NativeMethods.LdapExplodeDn(value, 0);
            if (explodePtr == IntPtr.Zero)
                return result;
            try
            {
                var index = 0;
                while (true)
                {
                    // Slots are pointer-sized, so this offset holds in both 32- and 64-bit
                    // processes.
                    var strPtr = Marshal.ReadIntPtr(explodePtr, index * IntPtr.Size);
                    if (strPtr == IntPtr.Zero)
                        break;
                    // PtrToStringAuto pairs with CharSet.Auto on the import, so both sides use the
                    // same character width.
                    result.Add(Marshal.PtrToStringAuto(strPtr));
                    index++;
                }
            }
            finally
            {
                NativeMethods.LdapValueFree(explodePtr);
            }
            return result;
        }

        private static class NativeMethods
        {
            [DllImport("wldap32.dll", EntryPoint = "ldap_explode_dn", CharSet = CharSet.Auto)]
            internal static extern IntPtr LdapExplodeDn(string dn, int notypes);

            [DllImport("wldap32.dll", EntryPoint = "ldap_value_free")]
            internal static extern uint LdapValueFree(IntPtr ptr);
        }
    }
}
