using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Represents objects in Active Directory for which group policy is applied. Provides string parsing functionality.
    /// </summary>
    /// <remarks>
    /// Since a group policy can be applied to a domain, organizational unit or site, this class aims to hold the information about these objects.
    /// </remarks>
    public class ScopeOfManagement
    {
        // This is a typical value of GpLink attribute: [LDAP://cn={5DEA5EF4-0CF0-4D4E-A2A1-82277D4AB3F1},cn=policies,cn=system,<domain DN>;0]
        private static readonly Regex GpLinkRegEx = new Regex(@"\[(?<link>[^\]]+);(?<option>\d+)\]+", RegexOptions.Compiled);

        /// <summary>
        ///     Initializes a new instance of the <c>ScopeOfManagement</c> class.
        /// </summary>
        /// <param name="dn">Raw value of distinguished name property.</param>
        /// <param name="gpLinks">Raw value of gPLink attribute.</param>
        /// <param name="options">Raw value of gPOptions attribute.</param>
        public ScopeOfManagement(string dn, string gpLinks, int options)
        {
            // Only the exact value 1 sets the flag; any other non-zero option value leaves
            // inheritance unblocked.
            DistinguishedName = dn;
            BlockInheritance = (options == 1);

            // A missing or empty gPLink value yields an empty, non-null collection so callers can
            // enumerate without checks.
            if (string.IsNullOrEmpty(gpLinks))
            {
                GpLinks = new GpLink[] { };

                return;
            }

            // Entries in [...] that do not point to a group policy object are skipped.

            var matches = GpLinkRegEx.Matches(gpLinks);

            // Each bracketed entry is parsed on its own; entries that fail to yield a link are
            // dropped rather than failing the whole value.
            GpLinks = matches.
                Cast<Match>().
                Select(m => new { m, link = CreateGpLinkInstance(m) }).
                Where(g => g.link != null).
                Select(g => g.link).
                ToList();
        }

        /// <summary>
        ///     Gets all the group policies that are applied to an object in Active Directory.
        /// </summary>
        /// <value>The collection of GpLinks.</value>
        public IEnumerable<GpLink> GpLinks { get; private set; }

        /// <summary>
        ///     Gets the distinguished name of the object in Active Directory for which group policy is applied.
        /// </summary>
        /// <value>The distinguished name.</value>
        public string DistinguishedName { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether the generated (from AD object) Resultant Set of Policy (RSOP) is based on group policies that were receives by those who are set up at the container (site, domain, or organizational unit) level.
        /// </summary>
        /// <value>
        /// <c>true</c> if [block inheritance]; otherwise, <c>false</c>.
        /// </value>
        public bool BlockInheritance { get; private set; }

        /// <summary>
        /// Returns null, never throws, for an entry whose first DN component is not "CN=" followed
        /// by a parsable GUID.
        /// </summary>
        private static GpLink CreateGpLinkInstance(Match m)
        {
            // The link may be given as an LDAP path or as a bare DN, so it is normalized to a DN
            // before being split into components.
            var dn = EnsureDnFormat(m.Groups["link"].Value);
            var exploded = GetExplodedDn(dn);

            if (!exploded.Any())
            {
                return null;
            }

            // The first component is the object itself, so only it carries the policy identifier.
            var gpoDn = exploded.First();

            if (!gpoDn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Skips the three characters of "CN=", leaving the text that Guid parses, braces
            // included.
            var guid = gpoDn.Substring(3);

            try
            {
                var id = new Guid(guid);
                // The option group matched only digits, so a FormatException here is not expected;
                // an overflow would still escape this catch.
                var option = int.Parse(m.Groups["option"].Value);

                return new GpLink(id, option);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string EnsureDnFormat(string value)
        {
            return NameLdapPath.IsValidFormat(value) ? new NameLdapPath(value).ToDistinguishedName().Value : new NameDistinguished(value).Value;
        }

        /// <summary>
        ///     Parses the value and outputs enumerable collection of strings that contain metadata about distinguished name container levels.
        /// </summary>
        /// <param name="value">The distinguished name.</param>
        /// <returns>The collection of distinguished name container levels</returns>
        public static IEnumerable<string> GetAllDistinguishedNameContainerLevels(string value)
        {
            var values = GetExplodedDn(value);

            // Lengths are used to cut suffixes from the original string, so the levels returned
            // keep the caller's spelling and spacing.
            var originalLength = value.Length;
            // Starts at the length before the last component, so the first suffix taken is that
            // component alone.
            var remainingLength = value.Length - values[values.Count - 1].Length;

            var count = values.Count;

            // Walks from the second-to-last component towards the first, producing ever longer
            // suffixes; each suffix is the parent part of the next.
            for (var i = count - 2; i >= 0; i--)
            {
                var str = values[i];
                var dn = value.Substring(remainingLength);
                // The extra 1 accounts for the comma separating components, e.g. for "OU=A,DC=x"
                // the next cut starts 5 characters in.
                remainingLength = originalLength - dn.Length - str.Length - 1;

                if ((dn == string.Empty) || (dn == value))
                {
                    continue;
                }

                // Suffixes that start inside the domain components are skipped, so only containers
                // below the domain are yielded, followed by the full value.
                if (str.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                yield return dn;
            }

            // The full value is always yielded last, giving the levels in order from outermost to
            // the object itself.
            yield return value;
        }

        private static List<string> GetExplodedDn(string value)
        {
            var values = new List<string>();

            // The second argument 0 keeps the "CN=" style type prefixes, which callers depend on.
            var addr = NativeMethods.LdapExplodeDn(value, 0);

            if (addr == IntPtr.Zero)
            {
                return values;
            }

            try
            {
                var i = 0;

                // The native result is a null-terminated array of string pointers, read one
                // pointer width at a time.
                while (true)
                {
                    var str = Marshal.ReadIntPtr(addr, (i * IntPtr.Size));
                    if (str == IntPtr.Zero)
                    {
                        break;
                    }

                    var s = Marshal.PtrToStringAuto(str);
                    values.Add(s);

                    i += 1;
                }
            }
            finally
            {
                // The array is freed even when reading fails, because it was allocated by the
                // native library.
                NativeMethods.LdapValueFree(addr);
            }

            return values;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.DistinguishedName;
        }
    }
}
