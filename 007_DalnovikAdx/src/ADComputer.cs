/*
 * Wraps one directory computer object for PowerShell use. It can be built three ways: by searching
 * on a name, from an existing SearchResult, or by a base-scope search of a DirectoryEntry that may
 * load extra attributes. Each path ends in SetProperties, which fills the typed properties and the
 * LDAP path, and turns every other returned attribute into a note property in a list. AsPSObject
 * later moves those notes onto a PSObject that wraps the instance. Identity comes from LdapPath
 * and sort order from Name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.Management.Automation;

namespace Dalnovik.Adx
{

    /// <summary>
    /// Equality and hashing use LdapPath, but ordering uses Name without regard to case, so two
    /// objects at different paths with the same name compare as 0 yet are unequal.
    /// </summary>
    public sealed class ADComputer : IEquatable<ADComputer>, IComparable<ADComputer>, IComparable
    {

        public string LdapPath { get; private set; }
        public string Name { get; private set; }
        public string DnsName { get; private set; }
        public string DistinguishedName { get; private set; }
        public string OSVersion { get; private set; }

        /// <summary>
        /// Holds note properties, from extra search attributes or from AddProperty, until
        /// AsPSObject moves them onto a PSObject.
        /// </summary>
        internal List<PSPropertyInfo> Properties
        {
            get { return _properties; }
        }

        private readonly List<PSPropertyInfo> _properties = new List<PSPropertyInfo>();
        /// <summary>
        /// The order matters because SetProperties reads indices 0 to 3 by position. Reordering
        /// this array changes which attribute lands in which property. adspath, at index 4, is
        /// loaded but kept out of the note properties.
        /// </summary>
        private static readonly string[] PropertyNames = new[] { "name", "dnshostname", "distinguishedname", "operatingsystemversion", "adspath" };

        [DirectoryServicesPermission(System.Security.Permissions.SecurityAction.Demand, PermissionAccess = DirectoryServicesPermissionAccess.Browse, Unrestricted = true)]
        internal ADComputer(string computerName)
        {
            // Matches a computer whose name, DNS host name or distinguished name equals the
            // escaped input, such as "web01" or "web01.corp.local". FindOne returns the first hit
            // when several match.
            var ldapFilter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=computer)(|(name={0})(dNSHostName={0})(distinguishedName={0})))", EscapeLdapFilterValue(computerName));

            var searcher = new DirectorySearcher(ldapFilter);
            searcher.PropertiesToLoad.AddRange(PropertyNames);

            var computerSearchResult = searcher.FindOne();
            if (computerSearchResult == null)
            {
                // When nothing matches, an ArgumentException names the parameter and quotes the
                // unescaped input.
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No computer matching '{0}' was found in the directory.", computerName), "computerName");
            }
            SetProperties(computerSearchResult);
        }

        internal ADComputer(SearchResult searchResult)
        {
            SetProperties(searchResult);
        }

        public ADComputer(DirectoryEntry computerEntry)
            : this(computerEntry, null)
        {
        }

        [DirectoryServicesPermission(System.Security.Permissions.SecurityAction.Demand, PermissionAccess = DirectoryServicesPermissionAccess.Browse, Unrestricted = true)]
        public ADComputer(DirectoryEntry computerEntry, string[] extraProperties)
        {
            // Base scope reads only the given entry itself and not its children, so the result
            // describes exactly that object.
            using (var searcher = new DirectorySearcher(computerEntry)
            {
                SearchScope = SearchScope.Base
            })
            {
                searcher.PropertiesToLoad.AddRange(PropertyNames);
                // Extra attributes are not in PropertyNames, so SetProperties turns each one that
                // comes back into a note property.
                if (extraProperties != null)
                {
                    searcher.PropertiesToLoad.AddRange(extraProperties);
                }

                var computerSearchResult = searcher.FindOne();
                SetProperties(computerSearchResult);
            }
        }

        /// <summary>
        /// Any argument that is not an ADComputer, including null, returns -1, so it sorts before
        /// this instance.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as ADComputer;
            if ((object)other != null)
            {
                return CompareTo(other);
            }

            return -1;
        }

        public int CompareTo(ADComputer other)
        {
            return string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(ADComputer other)
        {
            // The path comparison is ordinal and case-sensitive, so paths that differ only in case
            // are unequal.
            return (object)other != null && LdapPath.Equals(other.LdapPath);
        }

        public override string ToString()
        {
            return Name;
        }

        public override int GetHashCode()
        {
            return LdapPath.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ADComputer);
        }

        public static string[] GetPropertyNames()
        {
            // Returns a copy, so callers cannot change the shared array whose positions
            // SetProperties relies on.
            return (string[])PropertyNames.Clone();
        }

        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Replaces each LDAP filter special character with a backslash and two hex digits, so
            // that it matches literally. For example, "a*(b" becomes "a\2a\28b".
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(ch); break;
                }
            }

            return builder.ToString();
        }

        private static string GetSearcherProperty(SearchResult result, int index)
        {
            var property = string.Empty;
            // An attribute missing from the result gives an empty string, not null. Only the first
            // value is read, and the cast requires it to be a string.
            if (result.Properties.Contains(PropertyNames[index]))
            {
                property = (string)result.Properties[PropertyNames[index]][0];
            }

            return property;
        }

        internal void SetPSProperties(IEnumerable<PSPropertyInfo> propertyInfos)
        {
            _properties.AddRange(propertyInfos);
        }

        public void AddProperty(string name, object value)
        {
            Properties.Add(new PSNoteProperty(name, value));
        }

        private void SetProperties(SearchResult result)
        {
            Name = GetSearcherProperty(result, 0);
            DnsName = GetSearcherProperty(result, 1);
            DistinguishedName = GetSearcherProperty(result, 2);
            OSVersion = GetSearcherProperty(result, 3);
            LdapPath = result.Path;

            // Every returned attribute whose key is not in PropertyNames, compared exactly as
            // stored, becomes a note property.
            var allNonSetProps = result.Properties.Cast<DictionaryEntry>()
                .Where(de => !PropertyNames.Contains((string)de.Key));

            foreach (var prop in allNonSetProps)
            {
                var propName = (string) prop.Key;
                var propValue = (ResultPropertyValueCollection) prop.Value;

                // A single value is stored as it is. A multi-valued attribute becomes an array
                // typed from its first value, so three string values give a string[3].
                if (propValue.Count == 1)
                {
                    Properties.Add(new PSNoteProperty(propName, propValue[0]));
                }
                else
                {
                    var valueArray = Array.CreateInstance(propValue[0].GetType(), propValue.Count);
                    for (int i = 0; i < propValue.Count; i++)
                    {
                        valueArray.SetValue(propValue[i], i);
                    }
                    Properties.Add(new PSNoteProperty(propName, valueArray));
                }
            }
        }

        public PSObject AsPSObject()
        {
            var ps = new PSObject(this);
            
            foreach (var propInfo in Properties.OfType<PSNoteProperty>())
            {
                ps.Properties.Add(propInfo);
            }
            // Clearing hands the notes over, so a second call returns a wrapper without them.
            Properties.Clear();

            return ps;
        }

        public static bool operator !=(ADComputer someComputer, ADComputer otherComputer)
        {
            return !(someComputer == otherComputer);
        }

        public static bool operator ==(ADComputer someComputer, ADComputer otherComputer)
        {
            // Two nulls are equal, and a null left side against a non-null right side is unequal.
            if ((object)someComputer == null)
            {
                return (object)otherComputer == null;
            }

            return someComputer.Equals(otherComputer);
        }

        public static bool operator <(ADComputer someComputer, ADComputer otherComputer)
        {
            // Both relational operators need a non-null left operand, because they call CompareTo
            // on it.
            return someComputer.CompareTo(otherComputer) < 0;
        }

        public static bool operator >(ADComputer someComputer, ADComputer otherComputer)
        {
            return someComputer.CompareTo(otherComputer) > 0;
        }
    }
}
