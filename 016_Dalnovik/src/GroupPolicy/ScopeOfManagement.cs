namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Class abstracting Scope Of Management
    /// </summary>
    public class ScopeOfManagement
    {
        /// <summary>
        /// The regex for GP links
        /// </summary>
        private static readonly Regex GpLinkRegEx = new Regex(@"\[(?<link>[^\]]+);(?<option>\d+)\]+", RegexOptions.Compiled);

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeOfManagement" /> class.
        /// </summary>
        /// <param name="dn">The distinguished name.</param>
        /// <param name="gpLinks">The group policy link.</param>
        /// <param name="options">The options.</param>
        public ScopeOfManagement(string dn, string gpLinks, int options)
        {
            DistinguishedName = dn;
            // Only an options value of exactly 1 counts as blocked inheritance.
            BlockInHeritance = options == 1;

            if (gpLinks == null)
            {
                Links = new GpLink[0];
            }
            else
            {
                var matches = GpLinkRegEx.Matches(gpLinks);

                // The query is deferred, so the regex matches are parsed again on each enumeration
                // of Links, and a bad option number throws only then.
                Links = matches.Cast<Match>().Select(m =>
                {
                    string link = m.Groups["link"].Value;
                    int option = int.Parse(m.Groups["option"].Value);
                    return new GpLink(link, option);
                });
            }
        }

        /// <summary>
        /// Gets the links
        /// </summary>
        /// <value>The links.</value>
        public IEnumerable<GpLink> Links { get; private set; }

        /// <summary>
        /// Gets the distinguished name
        /// </summary>
        /// <value>The distinguished name.</value>
        public string DistinguishedName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ScopeOfManagement"/> is inheritance blocked.
        /// </summary>
        /// <value><c>true</c> if block in heritance; otherwise, <c>false</c>.</value>
        public bool BlockInHeritance { get; private set; }

        /// <summary>
        /// Gets the group policy object distinguished name parts.
        /// </summary>
        /// <param name="value">The distinguished name to split into parts.</param>
        /// <returns>The parts of the distinguished name.</returns>
        /// <example>
        /// Parts: CN=The Policy,CN=Policies,CN=System,DC=domain,DC=local
        /// Becomes: { "DC=domain,DC=local",
        ///            "CN=System,DC=domain,DC=local",
        ///            "CN=Policies,CN=System,DC=domain,DC=local",
        ///            "CN=The Policy,CN=Policies,CN=System,DC=domain,DC=local" }
        /// </example>
        public static IEnumerable<string> GetDisinguishedNameParts(string value)
        {
            var parts = GetExplodedDn(value);

            int index = value.Length;
            // Building starts from the last RDN, the tail of the DN, and each pass prepends the
            // next RDN to the left; this assumes the exploded parts have the same lengths as in
            // the source string.
            int offset = value.Length - parts[parts.Count - 1].Length;
            for (int i = parts.Count - 2; i >= 0; i--)
            {
                string part = parts[i];
                var test = value.Substring(offset);

                offset = index - test.Length - part.Length - 1;
                // Suffixes whose next RDN is a DC= component are skipped, so bare domain-component
                // fragments such as "DC=local" are not yielded.
                if (test == string.Empty || test == value || part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                yield return test;
            }

            // The full DN is always yielded last, so the output runs from the shortest scope to
            // the longest.
            yield return value;
        }

        /// <summary>
        /// Gets the exploded directory name for the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The exploded distinguished name parts</returns>
        private static List<string> GetExplodedDn(string value)
        {
            List<string> result = new List<string>();
            // With notypes 0 each part keeps its "CN=" or "DC=" type, which the DC= check in
            // GetDisinguishedNameParts relies on; the array ends with a null pointer.
            IntPtr buffer = NativeMethods.LdapExplodeDn(value, 0);
            if (buffer == IntPtr.Zero)
            {
                return result;
            }
            try
            {
                int i = 0;
                while (true)
                {
                    IntPtr p = Marshal.ReadIntPtr(buffer, i * IntPtr.Size);
                    if (p == IntPtr.Zero)
                    {
                        break;
                    }

                    string s = Marshal.PtrToStringAuto(p);
                    result.Add(s);
                    i++;
                }
            }
            finally
            {
                // The native array is freed even if marshalling throws; the strings are copied
                // into managed memory before this point.
                NativeMethods.LdapValueFree(buffer);
            }

            return result;
        }
    }
}
