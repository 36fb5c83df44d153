/*
 * Resolves a computer name given as an LDAP path, distinguished name, DNS name, SAM name or flat
 * name, and derives the other name forms from it. The constructor picks a format, and an
 * initializer fills a SAM-compatible name plus whatever forms the input already gives. The public
 * properties build the remaining forms lazily, either from that SAM-compatible name through
 * NameTranslater or from directory attributes read by GetAttribute. GetAttribute binds an entry at
 * LdapPath and caches each attribute value under its name.
 */
namespace Dalnovik.Identity
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Represents a Computer identity
    /// </summary>
    public class ComputerIdentity
    {
        private NameDistinguished _nameDistinguished;
        private ComputerNameDns _nameDns;
        private NameFlat _nameFlat;
        private NameLdapPath _nameLdapPath;
        private ComputerNameSam _nameSam;
        private NameSamCompatible _nameSamCompatible;
        private DomainIdentity _domainIdentity;
        /// <summary>
        /// Attribute values keyed by attribute name; a missing attribute is stored as null so it is
        /// fetched only once, and entries are never refreshed.
        /// </summary>
        private readonly Dictionary<string, object> _attributeCache = new Dictionary<string, object>();
        /// <summary>
        /// Serializes GetAttribute so two threads cannot both miss and Add the same key, which
        /// would make Dictionary.Add throw.
        /// </summary>
        private readonly Object _lockObject = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ComputerIdentity"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <exception cref="ArgumentNullException">name is null.</exception>
        public ComputerIdentity(string name)
        {
            // An empty string is rejected with ArgumentNullException as well.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Order matters: ComputerNameDns.IsValidFormat accepts any string containing a dot, so
            // LDAP paths and distinguished names, which can contain dots, are tested first; input
            // matching no check is treated as a flat name.
            if (NameLdapPath.IsValidFormat(name))
            {
                InitializeFromLdapPath(name);
            }
            else if (NameDistinguished.IsValidFormat(name))
            {
                InitializeFromDistinguishedName(name);
            }
            else if (ComputerNameDns.IsValidFormat(name))
            {
                InitializeFromDnsName(name);
            }
            else if (ComputerNameSam.IsValidFormat(name))
            {
                InitializeFromSamName(name);
            }
            else
            {
                InitializeFromFlatName(name);
            }
        }


        /// <summary>
        /// Gets the Dns Name
        /// </summary>
        public ComputerNameDns DnsName
        {
            get
            {
                // Reads dNSHostName on first use; if the computer has none, GetAttribute yields
                // null, ComputerNameDns stores an empty string, and Value and ToString return "".
                if (_nameDns == null)
                {
                    _nameDns = new ComputerNameDns((string)GetAttribute("dNSHostName"));
                }
                return _nameDns;
            }
        }

        /// <summary>
        /// Gets the domain identity.
        /// </summary>
        /// <value>The domain identity.</value>
        public DomainIdentity Domain
        {
            get
            {
                if(_domainIdentity == null)
                {
                    _domainIdentity = new DomainIdentity(_nameSamCompatible.DomainDnsName);
                }
                return _domainIdentity;
            }
        }

        /// <summary>
        /// Gets the name of the domain flat.
        /// </summary>
        /// <value>The name of the domain flat.</value>
        public string DomainFlatName
        {
            get { return _nameSamCompatible.DomainFlatName; }
        }

        /// <summary>
        /// Gets the name of the domain dns.
        /// </summary>
        /// <value>The name of the domain dns.</value>
        public string DomainDnsName
        {
            get { return _nameSamCompatible.DomainDnsName; }
        }

        /// <summary>
        /// Gets the Flat Name.
        /// </summary>
        public NameFlat FlatName
        {
            get
            {
                // Already set when the identity was built from a flat name; otherwise it is read
                // from the cn attribute, which needs a directory bind.
                if (_nameFlat == null)
                {
                    _nameFlat = new NameFlat((string)GetAttribute("cn"));
                }
                return _nameFlat;
            }
        }
        
        /// <summary>
        /// Gets the off line SAM name for the computer
        /// </summary>
        public ComputerNameSam SamName
        {
            get
            {
                if (_nameSam == null)
                {
                    // Set directly by the SAM-name initializer; for other inputs it is taken from
                    // the flat part of the SAM-compatible name.
                    _nameSam = new ComputerNameSam(_nameSamCompatible.FlatName);
                }
                return _nameSam;
            }
        }

        /// <summary>
        /// Gets the fullyQualifiedDn
        /// </summary>
        public NameDistinguished DistinguishedName
        {
            get
            {
                if (_nameDistinguished == null)
                {
                    // Already set for LDAP-path and distinguished-name input; otherwise translated
                    // once from the SAM-compatible name, which LdapPath then builds on.
                    _nameDistinguished = new NameDistinguished(NameTranslater.Translate(_nameSamCompatible.Value, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.FullyQualifiedDistinguishedName));
                }
                return _nameDistinguished;
            }
        }

        /// <summary>
        /// Gets the LdapPath for the account
        /// </summary>
        public NameLdapPath LdapPath
        {
            get
            {
                if (_nameLdapPath == null)
                {
                    _nameLdapPath = DistinguishedName.ToLdapPath();
                }
                return _nameLdapPath;
            }
        }

        /// <summary>
        /// Checks to see if the current identity is valid
        /// </summary>
        /// <param name="name">The name of the computer to check for</param>
        /// <returns>True if it is valid, otherwise false</returns>
        public static bool Exists(string name)
        {
            // Only InvalidNameFormatException maps to false, which includes a DNS name with no
            // matching computer object. ArgumentNullException for a null or empty name, and any
            // other exception raised while resolving, reach the caller.
            try
            {
                new ComputerIdentity(name);
                return true;
            }
            catch (InvalidNameFormatException)
            {
                return false;
            }
        }

        public static ComputerIdentity FromLocal()
        {
            return new ComputerIdentity(LocalComputerInformation.DnsName);
        }

        /// <summary>
        /// Returns the directory entry for the account
        /// </summary>
        /// <returns>The directory entry.</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            // Builds a new entry on each call, and the caller owns its disposal, as GetAttribute's
            // using block shows.
            return new DirectoryEntry(LdapPath.Value);
        }

        public object GetAttribute(string attributeName)
        {
            lock (_lockObject)
            {
                // On a cache miss, bind to the computer object and refresh only the requested
                // attribute, then cache its value, or null when the object lacks it.
                if (!_attributeCache.ContainsKey(attributeName))
                {
                    using (var account = GetDirectoryEntry())
                    {
                        account.RefreshCache(new[] {attributeName});
                        if (account.Properties.Contains(attributeName))
                        {
                            _attributeCache.Add(attributeName, account.Properties[attributeName].Value);
                        }
                        else
                        {
                            _attributeCache.Add(attributeName, null);
                        }
                    }
                }

                return _attributeCache[attributeName];
            }
        }

        private void InitializeFromFlatName(string name)
        {
            try
            {
                //DomainDnsName and DomainFlatName are not known yet. Just set it to flatName
                _nameFlat = new NameFlat(name);
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known computer.", name), ex);
            }
            // Outside the try, so an exception from GetSamCompatibleName reaches the caller
            // unwrapped.
            _nameSamCompatible = _nameFlat.GetSamCompatibleName();            
        }

        private void InitializeFromSamName(string name)
        {
            // A bare SAM name carries no domain, so the current user's domain flat name is
            // prefixed with a backslash separator; for PC1$ that gives the domain text, a
            // backslash, then PC1$. This lookup is outside the try, so its failures are not
            // wrapped.
            var fullName = string.Concat(DomainIdentity.FromCurrentUser().FlatName, "\\", name);
            try
            {
                // Translating SamCompatible to SamCompatible sends the name through
                // NameTranslater, so a name it cannot resolve fails here and is rethrown as
                // InvalidNameFormatException.
                _nameSamCompatible = new NameSamCompatible(NameTranslater.Translate(fullName, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.SamCompatible));
                _nameSam = new ComputerNameSam(name);
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known user or computer.", name), ex);
            }
        }

        private void InitializeFromLdapPath(string name)
        {
            try
            {
                _nameLdapPath = new NameLdapPath(name);
                // The LDAP path yields the distinguished name, which is then translated to
                // SAM-compatible form; all three forms are kept, so their properties need no
                // further work.
                _nameDistinguished = _nameLdapPath.ToDistinguishedName();
                _nameSamCompatible = new NameSamCompatible(NameTranslater.Translate(_nameDistinguished.Value, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", name), ex);
            }
        }

        private void InitializeFromDistinguishedName(string name)
        {
            try
            {
                _nameSamCompatible = new NameSamCompatible(NameTranslater.Translate(name, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
                _nameDistinguished = new NameDistinguished(name);
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known computer.", name), ex);
            }
        }

        private void InitializeFromDnsName(string name)
        {
            // A directory search first turns the DNS name into an LDAP path. That search is
            // outside the initializer's try, so apart from its own not-found exception, its errors
            // propagate as thrown.
            InitializeFromLdapPath(DnsNameToLdapPath(name));
        }

        private static string DnsNameToLdapPath(string name)
        {
            //search the directory for the computer
            using (var searcher = new DirectorySearcher())
            {
                // Matches only computer objects whose dNSHostName equals the escaped name; no
                // search root is set, so the searcher's default root applies.
                searcher.Filter = String.Format("(&(objectClass=computer)(dNSHostName={0}))", EscapeLdapFilterValue(name));
                // Only the result's Path is used, so the attribute list is cut down to the single
                // attribute named in the filter.
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.Add("dNSHostName");
                searcher.SearchScope = SearchScope.Subtree;
                // FindOne returns the first match when several exist, and null when there is none.
                var result = searcher.FindOne();
                if (result == null)
                {
                    throw new InvalidNameFormatException("No computer with the dns name '" + name + "' could be found.");
                }
                return result.Path;
            }
        }

        /// <summary>
        /// Escapes the characters that change an LDAP filter's meaning, each becoming a backslash
        /// and two hex digits, and copies the rest. For example pc(1)* becomes pc\281\29\2a, so the
        /// asterisk no longer acts as a wildcard and the parentheses cannot close the filter early.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var builder = new StringBuilder();
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\': builder.Append(@"\5c"); break;
                    case '*': builder.Append(@"\2a"); break;
                    case '(': builder.Append(@"\28"); break;
                    case ')': builder.Append(@"\29"); break;
                    case '\0': builder.Append(@"\00"); break;
                    default: builder.Append(character); break;
                }
            }
            return builder.ToString();
        }

        public override string ToString()
        {
            // May trigger a dNSHostName directory read, and returns an empty string when the
            // attribute is absent.
            return this.DnsName.Value;
        }
    }
}
