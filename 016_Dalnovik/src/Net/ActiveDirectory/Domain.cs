/*
 * Wraps one Active Directory domain, reached through an LDAP path, and answers questions about it
 * by querying the directory. The role-holder properties read a role object's fsmoRoleOwner, bind
 * to that distinguished name, step to its parent and return the parent's dNSHostName. Each search
 * method opens a DirectoryEntry on LdapPath and runs a DirectorySearcher. Matches come back as
 * ActiveDirectoryObjectName instances tied to this domain. Caller text goes through
 * EscapeLdapFilterValue before it is placed in a filter. The static DomainDnsNameToLdapPath builds
 * an LDAP path of DC components from a dotted DNS name.
 */
namespace Dalnovik.Net.ActiveDirectory
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;
    using Dalnovik.Diagnostics;

    /// <summary>
    /// The base receives the type label "Domain" and a null last argument, and RootDomain returns
    /// the instance itself.
    /// </summary>
    public class Domain : ActiveDirectoryContainerBase
    {
        /// <summary>   Domain trust type. </summary>
        private enum DomainTrustType
        {
            /// <summary>
            /// Each value is a single bit, so several can be OR-ed into one mask and tested
            /// separately.
            /// </summary>
            InForest = 0x00000001,  // Domain is a member of the forest
            DirectOutbound = 0x00000002,  // Domain is directly trusted
            Primary = 0x00000008,  // Domain is the primary domain the queried DC is a member of
            DirectInbound = 0x00000020, // Domain trusts the primary domain
        }

        internal static class NativeMethods
        {
            /// <summary>
            /// Sequential layout means the field order must match the native DS_DOMAIN_TRUSTS
            /// structure exactly; reordering or inserting fields would misread the buffer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            internal struct DS_DOMAIN_TRUSTS
            {
                [MarshalAs(UnmanagedType.LPWStr)]
                public string NetbiosDomainName;
                [MarshalAs(UnmanagedType.LPWStr)]
                internal string DnsDomainName;
                [MarshalAs(UnmanagedType.U4)]
                internal uint Flags;
                [MarshalAs(UnmanagedType.U4)]
                internal uint ParentIndex;
                [MarshalAs(UnmanagedType.U4)]
                internal uint TrustType;
                [MarshalAs(UnmanagedType.U4)]
                internal uint TrustAttributes;
                /// <summary>
                /// A raw pointer into the native buffer, so it is only valid until that buffer is
                /// released with NetApiBufferFree.
                /// </summary>
                internal IntPtr DomainSid;
                [MarshalAs(UnmanagedType.Struct)]
                internal Guid DomainGuid;
            }


            /// <summary>
            /// Returns a Win32 status code, zero on success; pBuf then points to an array of
            /// dwItems DS_DOMAIN_TRUSTS entries that must be freed with NetApiBufferFree.
            /// </summary>
            [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "DsEnumerateDomainTrusts")]
            internal static extern int DsEnumerateDomainTrusts(
                 [MarshalAs(UnmanagedType.LPTStr)]string ComputerName,
                 [MarshalAs(UnmanagedType.U4)]UInt32 Flags,
                 out IntPtr pBuf,
                 out UInt32 dwItems);


            //http://msdn.microsoft.com/en-us/library/windows/desktop/aa370600(v=vs.85).aspx
            [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetApiBufferFree")]
            internal static extern int NetApiBufferFree(IntPtr buf);

        }

        /// <summary>   
        /// Initializes a new instance of the Domain class.
        /// </summary>
        /// <param name="ldapPath"> The LDAP path of the domain. </param>
        /// <param name="name">     The name.  </param>
        public Domain(string ldapPath, string name)
            : base(ldapPath, name, "Domain", null)
        { }





        /// <summary>   Gets the root domain. </summary>
        public override Domain RootDomain
        {
            // A domain is its own root, so any walk up the hierarchy ends here.
            get { return this; }
        }


        /// <summary>   Gets the name of the pdc emulator. </summary>
        public string PdcEmulatorName
        {
            get
            {
                // On the domain head object, fsmoRoleOwner holds the distinguished name of the PDC
                // emulator's NTDS Settings object; its parent is the server object that carries
                // dNSHostName.
                DirectoryEntry entry = new DirectoryEntry(LdapPath);
                entry = new DirectoryEntry("LDAP://" + (String)entry.Properties["fsmoRoleOwner"].Value);
                DirectoryEntry ntds = entry.Parent;
                // Indexing [0] throws if the server object has no dNSHostName value.
                string fqdn = (string)ntds.Properties["dNSHostName"][0];
                return fqdn;
            }
        }



        /// <summary>   Gets the name of the rid master. </summary>
        public string RidMaster
        {
            get
            {
                DirectoryEntry entry = new DirectoryEntry(
                    "LDAP://CN=RID Manager$, CN=System," + LdapPath.Substring(7));
                entry = new DirectoryEntry("LDAP://" + (String)entry.Properties["fsmoRoleOwner"].Value);
                DirectoryEntry ntds = entry.Parent;
                string fqdn = (string)ntds.Properties["dNSHostName"][0];
                return fqdn;
            }
        }



        /// <summary>   Gets the name of the infrastructure master. </summary>
        public string InfrastructureMaster
        {
            get
            {
                // The Infrastructure object sits directly under the domain head, so no CN=System
                // step is added, unlike the RID master lookup.
                DirectoryEntry entry = new DirectoryEntry(
                    "LDAP://CN=Infrastructure, " + LdapPath.Substring(7));
                entry = new DirectoryEntry("LDAP://" + (String)entry.Properties["fsmoRoleOwner"].Value);
                DirectoryEntry ntds = entry.Parent;
                string fqdn = (string)ntds.Properties["dNSHostName"][0];
                return fqdn;
            }
        }

        /// <summary>   Domain dns name to ldap path. </summary>
        /// <exception cref="ArgumentNullException">    Thrown when one or more required arguments are
        ///                                             null. </exception>
        /// <param name="domainName">   Name of the domain. </param>
        /// <returns>   A String. </returns>
        public static string DomainDnsNameToLdapPath(string domainName)
        {
            if (domainName == null)
                throw new ArgumentNullException("domainName");
            Tracer.LogEntrance(domainName);

            string[] parts = domainName.Split(".".ToCharArray());
            StringBuilder sb = new StringBuilder("LDAP://");
            foreach (string s in parts)
            {
                sb.AppendFormat("DC={0},", s);
            }
            sb.Remove(sb.Length - 1, 1);
            var result = sb.ToString();
            Tracer.LogExit(result);
            return result;
        }



        /// <summary>   Converts this object to a string representation. </summary>
        /// <returns>   A string that represents this object. </returns>
        public override string ToString()
        {
            return Name;
        }


        /// <summary>   Gets number of computers. </summary>
        /// <returns>   The number of computers. </returns>
        public int GetNumberOfComputers()
        {
            Tracer.LogEntrance();

            int result;

            using (var de = new DirectoryEntry(LdapPath))
            using (var searcher = new DirectorySearcher())
            {
                // A nonzero PageSize turns on paged searching, so more objects than the server's
                // size limit are returned in pages instead of being cut off.
                searcher.PageSize = 2000;
                searcher.SearchRoot = de;
                searcher.SearchScope = SearchScope.Subtree;
                // Only the count is needed, so results are not cached on the client and only
                // attribute names are requested, keeping memory and traffic low.
                searcher.CacheResults = false;
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertyNamesOnly = true;
                searcher.Filter = "(objectCategory=computer)";
                using (SearchResultCollection results = searcher.FindAll())
                {
                    result = results.Count;
                }
                Tracer.Log("Search finished, number of users found is '{0}'.", result.ToString(CultureInfo.InvariantCulture));
            }
            Tracer.LogExit();
            return result;
        }


        /// <summary>   Gets number of enabled users. </summary>
        /// <returns>   The number of enabled users. </returns>
        public int GetNumberOfEnabledUsers()
        {
            Tracer.LogEntrance();
            int result;
            using (var de = new DirectoryEntry(LdapPath))
            using (var searcher = new DirectorySearcher())
            {
                searcher.PageSize = 2000;
                searcher.SearchRoot = de;
                searcher.SearchScope = SearchScope.Subtree;
                searcher.CacheResults = false;
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertyNamesOnly = true;
                // The OID is the LDAP bitwise-AND matching rule: bit 2 (account disabled) must be
                // clear and bit 512 (normal account) set, and samAccountName=* requires that
                // attribute to exist.
                searcher.Filter = "(&(objectCategory=user)(samAccountName=*)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(userAccountControl:1.2.840.113556.1.4.803:=512))";
                using (SearchResultCollection results = searcher.FindAll())
                {
                    result = results.Count;
                }
                Tracer.Log("Search finished, number of users found is '{0}'.", result.ToString(CultureInfo.InvariantCulture));
            }
            Tracer.LogExit();
            return result;
        }



        /// <summary>   Gets dc paths. </summary>
        /// <returns>   The dc paths. </returns>
        public string[] GetDCPaths()
        {
            string dcRootPath = LdapPath.Insert(7, this.Name + "/");
            List<string> fsmoOwners = new List<string>();
            using (DirectoryEntry root = new DirectoryEntry(dcRootPath))
            using (DirectorySearcher nameSearcher = new DirectorySearcher(root, "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))", new string[] { "dNSHostName" }, SearchScope.Subtree))
            {
                nameSearcher.PageSize = 2000;
                using (var results = nameSearcher.FindAll())
                foreach (SearchResult entry in results)
                {
                    // A controller without dNSHostName is logged and skipped, so the returned
                    // array can be shorter than the number of hits.
                    if (PropertyExists(entry, "dNSHostName"))
                    {
                        string path = entry.Properties["dNSHostName"][0].ToString();
                        fsmoOwners.Add(path);
                    }
                    else
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("No FQDN found for DC " + entry.Path);
                        }
                    }
                }
            }
            // Copies the host names into an array in the order the search returned them.
            string[] result = new string[fsmoOwners.Count];
            int pos = 0;
            foreach (string s in fsmoOwners)
            {
                result[pos] = s;
                pos++;
            }
            return result;
        }




        /// <summary>   Gets computer names from fqdn. </summary>
        /// <param name="fqdn"> The fqdn. </param>
        /// <returns>   The computer names from fqdn. </returns>
        public ActiveDirectoryObjectName[] GetComputerNamesFromFqdn(string fqdn)
        {
            // Any '*' the caller passes is removed, because the filter below appends its own
            // trailing wildcard to make a prefix match.
            fqdn = fqdn.Replace("*", "").Trim();
            string searchName = fqdn;
            int firstDot = searchName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
            // Only the first label is searched, so "web01.corp.example" becomes "web01"; a leading
            // dot (index 0) leaves the string whole.
            if (firstDot > 0)
            {
                searchName = searchName.Substring(0, firstDot);
            }
            string sAMOrginalSearchName = searchName;
            // Computer sAMAccountNames end in '$', so "web01" is searched as "web01$*"; the length
            // check keeps an empty name away from Substring, which would throw.
            if (searchName.Length > 0 && searchName.Substring(searchName.Length - 1, 1) != "$")
            {
                sAMOrginalSearchName += "$";
            }
            string searchString = "(&(objectCategory=computer)(|(name=" + EscapeLdapFilterValue(searchName) + "*)(sAMAccountName=" + EscapeLdapFilterValue(sAMOrginalSearchName) + "*)))";
            SearchResultCollection searchResults;
            using (var de = new DirectoryEntry(LdapPath))
            using (var ds = new DirectorySearcher(de, searchString, new string[] { "Name", "sAMAccountName" }))
            {
                ds.PageSize = 2000;
                searchResults = ds.FindAll();
            }
            // The collection outlives the searcher and entry and is disposed here after it has
            // been read.
            using (searchResults)
            if (searchResults.Count > 0)
            {
                ActiveDirectoryObjectName[] results = new ActiveDirectoryObjectName[searchResults.Count];
                int counter = 0;
                foreach (SearchResult sr in searchResults)
                {
                    // Name is preferred over sAMAccountName; a hit with neither gets an empty
                    // string.
                    fqdn = string.Empty;
                    if (PropertyExists(sr, "Name"))
                    {
                        fqdn = sr.Properties["Name"][0].ToString();
                    }
                    else if (PropertyExists(sr, "sAMAccountName"))
                    {
                        fqdn = sr.Properties["sAMAccountName"][0].ToString();
                    }
                    ActiveDirectoryObjectName adName = new ActiveDirectoryObjectName(fqdn, sr.Path, this);
                    results[counter] = adName;
                    counter++;
                }
                return results;
            }
            else
            {
                // No match returns null, not an empty array, so callers must check for null.
                return null;
            }
        }



        /// <summary>
        /// Prefix-matches accounts with the normal-account bit set on name, sAMAccountName or
        /// displayName, after stripping '*' from the input; disabled accounts are not filtered out,
        /// and a null name throws at Replace.
        /// </summary>
        public ActiveDirectoryObjectName[] GetUsersFromName(string name)
        {

            using (DirectoryEntry de = new DirectoryEntry(LdapPath))
            using (DirectorySearcher ds = new DirectorySearcher(de))
            {
            ds.PropertiesToLoad.Add("name");
            ds.PropertiesToLoad.Add("sAMAccountName");
            ds.PropertiesToLoad.Add("displayName");
            ds.PageSize = 2000;
            name = name.Replace("*", "").Trim();
            string sAMOrginalSearchName = EscapeLdapFilterValue(name);
            ds.Filter = "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512)(|(name=" +
                    sAMOrginalSearchName + "*)(sAMAccountName=" + sAMOrginalSearchName + "*)(displayName=" + sAMOrginalSearchName + "*)))";
            using (SearchResultCollection results = ds.FindAll())
            if (results.Count > 0)
            {
                var result = new ActiveDirectoryObjectName[results.Count];
                int counter = 0;
                foreach (SearchResult sr in results)
                {
                    name = string.Empty;
                    // sAMAccountName is preferred over the display name; if neither is present the
                    // entry gets an empty name.
                    if (PropertyExists(sr, "sAMAccountName"))
                    {
                        name = sr.Properties["sAMAccountName"][0].ToString();
                    }
                    else if (PropertyExists(sr, "DisplayName"))
                    {
                        name = sr.Properties["DisplayName"][0].ToString();
                    }
                    ActiveDirectoryObjectName adName = new ActiveDirectoryObjectName(name, sr.Path, this);
                    result[counter] = adName;
                    counter++;
                }
                return result;
            }
            else
            {
                return null;
            }
            }
        }


        /// <summary>   Gets a computer name from fqdn. </summary>
        /// <exception cref="ArgumentNullException">    Thrown when one or more required arguments are
        ///                                             null. </exception>
        /// <param name="fqdn"> The fully qualified domain name. </param>
        /// <returns>   The computer name from fqdn. </returns>
        public ActiveDirectoryObjectName GetComputerNameFromFqdn(string fqdn)
        {
            if (fqdn == null)
                throw new ArgumentNullException("fqdn");
            Tracer.LogEntrance("Computer: " + fqdn);
            string searchName = fqdn;
            int firstDot = searchName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
            if (firstDot > 0)
            {
                searchName = searchName.Substring(0, firstDot);
            }
            string sAMOrginalSearchName = searchName;
            // The input must be non-empty; an empty string reaches Substring with a negative start
            // and throws.
            if (searchName.Substring(searchName.Length - 1, 1) != "$")
            {
                sAMOrginalSearchName += "$";
            }

            // No wildcard is appended here, so only exact matches on name or sAMAccountName are
            // found.
            string searchString = "(&(objectCategory=computer)(|(name=" + EscapeLdapFilterValue(searchName) + ")(sAMAccountName=" + EscapeLdapFilterValue(sAMOrginalSearchName) + ")))";

            SearchResult searchResult;
            using (var de = new DirectoryEntry(LdapPath))
            using (var ds = new DirectorySearcher(de, searchString, new string[] { "Name", "sAMAccountName", "dNSHostName" }))
            {
                // FindOne returns the first match or null, so only one computer is returned even
                // when several match.
                searchResult = ds.FindOne();
            }

            string dnsName = string.Empty;
            if (searchResult != null)
            {
                // A missing dNSHostName leaves dnsName empty instead of failing the lookup.
                try
                {
                    dnsName = searchResult.Properties["dNSHostName"][0].ToString();
                }
                catch { }


                // The result carries the caller's original string, not the name stored in the
                // directory.
                ActiveDirectoryObjectName result = new ActiveDirectoryObjectName(fqdn, searchResult.Path, this, dnsName);
                Tracer.LogExit("Found: " + fqdn);
                return result;
            }
            else
            {
                Tracer.LogExit("Not found: " + fqdn);
                return null;
            }
        }



        /// <summary>   Gets a user name from name. </summary>
        /// <param name="name"> The name. </param>
        /// <returns>   The user account from name. </returns>
        public ActiveDirectoryObjectName GetUserNameFromName(string name)
        {
            Tracer.LogEntrance("User: " + name);
            // Unlike GetUsersFromName, '*' is not removed: escaping turns it into a literal
            // character, so the search is an exact match.
            string searchName = name;
            // The full name is searched, so "john.doe" searches for "john.doe".
            string sAMOrginalSearchName = EscapeLdapFilterValue(searchName);

            string searchString = "(&(objectCategory=user)(userAccountControl:1.2.840.113556.1.4.803:=512)(|(name=" +
                    sAMOrginalSearchName + ")(sAMAccountName=" + sAMOrginalSearchName + ")(displayName=" + sAMOrginalSearchName + ")))";



            SearchResult searchResult;
            using (var de = new DirectoryEntry(LdapPath))
            using (var ds = new DirectorySearcher(de, searchString, new string[] { "name", "sAMAccountName", "displayName" }))
            {
                searchResult = ds.FindOne();
            }
            if (searchResult != null)
            {
                // The account name is preferred over the display name, so a match found through
                // displayName still returns its sAMAccountName when present.
                name = string.Empty;
                if (PropertyExists(searchResult, "sAMAccountName"))
                {
                    name = searchResult.Properties["sAMAccountName"][0].ToString();
                }
                else if (PropertyExists(searchResult, "DisplayName"))
                {
                    name = searchResult.Properties["DisplayName"][0].ToString();
                }
                ActiveDirectoryObjectName result = new ActiveDirectoryObjectName(name, searchResult.Path, this);
                Tracer.LogExit("Found: " + name);
                return result;
            }
            else
            {
                // The name is unchanged on this path, so the log shows the caller's input.
                Tracer.LogExit("Not found: " + name);
                return null;
            }
        }


        /// <summary>   Escapes a value for use inside an LDAP search filter. </summary>
        /// <param name="value"> The value. </param>
        /// <returns>   The escaped value. </returns>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty strings are returned unchanged, so callers building filters must not
            // rely on a non-null result.
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Each filter-special character becomes a backslash plus its two hex digits, so
                // "a*(b)" becomes "a\2a\28b\29". Callers append their own '*' after escaping, so
                // that wildcard stays active.
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

    }
}
