using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Dalnovik.ActiveDirectory;
using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Represents and identity of a computer in Active Directory
    /// </summary>
    public class ComputerIdentity
    {

        /// <summary>
        /// Carries the cn, distinguished name and DNS host name taken from the first directory
        /// search hit.
        /// </summary>
        private class ComputerNameSearchResult
        {
            public string Cn { get; private set; }

            public string DistinguishedName { get; private set; }

            public string DNSHostName { get; private set; }

            public ComputerNameSearchResult(string cn, string distinguishedName, string dnsHostName)
            {
                Cn = cn;
                DistinguishedName = distinguishedName;
                DNSHostName = dnsHostName;
            }

            public override string ToString()
            {
                // Falls back to the type name when the search gave no distinguished name.
                return String.IsNullOrEmpty(DistinguishedName) ? base.ToString() : DistinguishedName;
            }
        }

        /// <summary>
        /// Every construction path assigns _nameSamCompatible. Every other name is derived from it,
        /// or read from the directory, on first use and kept in these fields.
        /// </summary>
        private DomainIdentity _domainIdentity;
        private NameDistinguished _nameDistinguished;
        private NameDns _nameDns;
        private NameFlat _nameFlat;
        private NameGuid _nameGuid;
        private NameLdapPath _nameLdapPath;
        private ComputerNameSam _nameSam;
        private NameSamCompatible _nameSamCompatible;
        private NameSid _nameSid;

        /// <summary>
        /// Holds attribute values read from the directory, null included. It is filled only under
        /// _lockObject.
        /// </summary>
        private readonly Dictionary<string, Object> _attributeCache = new Dictionary<string, object>();
        private readonly object _lockObject = new object();

        /// <summary>
        /// Constructs a new instance of <see cref="ComputerIdentity"/>
        /// </summary>
        /// <param name="name">One of: Member computer <see cref="NameFlat">Flat computer name</see>, <see cref="ComputerNameSam">computer sam name</see>, <see cref="NameSamCompatible">sam-compatible name</see>, <see cref="NameGuid">objectGUID</see>, <see cref="NameSid">sid</see> or an <see cref="NameDistinguished">distinguished name</see></param>
        public ComputerIdentity(string name)
        {
            // The first matching format check wins, so this order decides how an ambiguous name is
            // read. A name matching none is tried as a flat name. A failure is logged and rethrown
            // with its original stack.
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);
            try
            {
                if (String.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }
                if (NameGuid.IsValidFormat(name))
                {
                    InitializeFromGuid(name);
                }
                else if (NameLdapPath.IsValidFormat(name))
                {
                    InitializeFromLdapPath(name);
                }
                else if (NameDistinguished.IsValidFormat(name))
                {
                    InitializeFromDistinguishedName(name);
                }
                else if (NameSid.IsValidFormat(name))
                {
                    InitializeFromSid(name);
                }
                else if (NameDns.IsValidFormatForComputer(name))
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
                Tracer.LogExit(LogLevels.ExtraVerbose, this);
            }
            catch (Exception ex)
            {
                Tracer.LogExit(LogLevels.ExtraVerbose, ex);
                throw;
            }
        }

        /// <summary>
        /// Constructs a new instance of <see cref="ComputerIdentity"/>
        /// </summary>
        /// <param name="windowsIdentity">The <see cref="WindowsIdentity"/> to create the computer identity for</param>
        public ComputerIdentity(WindowsIdentity windowsIdentity)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose);

            try
            {
                if (windowsIdentity == null)
                {
                    throw new ArgumentNullException("windowsIdentity");
                }
                // WindowsIdentity.Name is in DOMAIN\account form. Nothing is looked up in the
                // directory here.
                var argument = windowsIdentity.Name;
                _nameSamCompatible = new NameSamCompatible(argument);
            }
            finally
            {
                Tracer.LogExit(LogLevels.ExtraVerbose);
            }
        }
        /// <summary>
        /// Name in DNS format (if present in AD)
        /// </summary>
        public NameDns DnsName
        {
            // Reads dNSHostName on first use. A null from FromComputer is not kept in _nameDns,
            // but GetAttribute still serves the attribute from its cache.
            get { return _nameDns ?? (_nameDns = NameDns.FromComputer((string)GetAttribute("dNSHostName"))); }
        }
        /// <summary>
        /// <c>True</c> if <see cref="DnsName"/> is not <c>null</c> and value is not empty string <c>False</c> otherwise
        /// </summary>
        public bool HasDnsName
        {
            get { return (DnsName != null && DnsName.Value.Length > 0); }
        }
        /// <summary>
        /// Active Directory Domain container
        /// </summary>
        public DomainIdentity Domain
        {
            // Built from the domain's DNS name, not its flat name.
            get { return _domainIdentity ?? (_domainIdentity = new DomainIdentity(_nameSamCompatible.DomainDnsName)); }
        }
        /// <summary>
        /// Name of AD Domain where the computer account is a member (Flat format, eg. CONTOSO)
        /// </summary>
        public string DomainFlatName
        {
            get { return _nameSamCompatible.DomainFlatName; }
        }
        /// <summary>
        /// Name of AD Domain where the computer account is a member (DNS format, eg. CONTOSO.COM)
        /// </summary>
        public string DomainDnsName
        {
            get { return _nameSamCompatible.DomainDnsName; }
        }
        /// <summary>
        /// Security Identifier
        /// </summary>
        public NameSid Sid
        {
            get { return _nameSid ?? (_nameSid = NameSid.FromSamName(_nameSamCompatible)); }
        }
        /// <summary>
        /// Object Guid
        /// </summary>
        public NameGuid Guid
        {
            // Guid and DistinguishedName each translate the sam-compatible name on first use, so
            // the first access needs the directory.
            get { return _nameGuid ?? (_nameGuid = new NameGuid(NameTranslater.Translate(_nameSamCompatible.Value, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.UniqueId))); }
        }
        /// <summary>
        /// Representation of the computer name without sam-compatible or distinguished qualifiers attached
        /// </summary>
        public NameFlat FlatName
        {
            get { return _nameFlat ?? (_nameFlat = new NameFlat((string)GetAttribute("cn"))); }
        }
        /// <summary>
        /// The Account SamName
        /// </summary>
        public ComputerNameSam SamName
        {
            // Equals and GetHashCode both key on this value.
            get { return _nameSam ?? (_nameSam = new ComputerNameSam(_nameSamCompatible.FlatName)); }
        }
        /// <summary>
        /// Distinguished name of the computer
        /// </summary>
        public NameDistinguished DistinguishedName
        {
            get { return _nameDistinguished ?? (_nameDistinguished = new NameDistinguished(NameTranslater.Translate(_nameSamCompatible.Value, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.FullyQualifiedDistinguishedName))); }
        }
        /// <summary>
        /// The LDAP path
        /// </summary>
        public NameLdapPath LdapPath
        {
            get { return _nameLdapPath ?? (_nameLdapPath = DistinguishedName.ToLdapPath(null)); }
        }

        private void InitializeFromSid(string name)
        {
            _nameSid = new NameSid(name);
            // A SID is resolved to the sam-compatible name at once rather than on first use.
            _nameSamCompatible = _nameSid.ToSamName();
        }
        /// <summary>
        /// Checks whether two <see cref="ComputerIdentity"/> instances are equal
        /// </summary>
        /// <param name="other">Other instance</param>
        /// <returns>True if the two instances are equal</returns>
        public bool Equals(ComputerIdentity other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Case is ignored by comparing upper-invariant forms. GetHashCode uses the same form,
            // so equal instances hash alike.
            return Equals(other.SamName.Value.ToUpperInvariant(), SamName.Value.ToUpperInvariant());
        }

        /// <summary>
        /// Checks whether two objects are equal
        /// </summary>
        /// <param name="obj">Other object</param>
        /// <returns>True if the objects are equal</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps instances of derived types unequal to this one.
            if (obj.GetType() != typeof(ComputerIdentity)) return false;
            return Equals((ComputerIdentity)obj);
        }

        /// <summary>
        /// Returns the hash code
        /// </summary>
        /// <returns>Hash code for the instance</returns>
        public override int GetHashCode()
        {
            return SamName.Value.ToUpperInvariant().GetHashCode();
        }

        /// <summary>
        /// Checks if an active directory computer account exists in the forest or given the current <see cref="Domain">domain context</see> with the given name
        /// </summary>
        /// <param name="name">SamName or DistinguishedName of the computer</param>
        /// <returns>True if a matching computer account is found in the forest or given the current domain context</returns>
        public static bool Exists(string name)
        {
            try
            {
                // Only InvalidNameFormatException maps to false. Other failures propagate, among
                // them ArgumentNullException for a null or empty name.
                var unused = new ComputerIdentity(name);
                return true;
            }
            catch (InvalidNameFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the computer where the process is running. An error is raised if the process is running on a workgroup or standalone computer.
        /// </summary>
        /// <returns>The identity of the currently joined computer.</returns>
        public static ComputerIdentity FromLocal()
        {
            string distinguishedName = LocalComputerInformation.DistinguishedName;
            // An empty distinguished name is treated as the local machine having no computer
            // account to resolve.
            if (String.IsNullOrEmpty(distinguishedName))
            {
                throw new ActiveDirectoryObjectNotFoundException();
            }
            return new ComputerIdentity(distinguishedName);
        }

        /// <summary>
        /// Creates a <see cref="DirectoryEntry">System.DirectoryServices.DirectoryEntry</see> instance representing the computer object in AD
        /// </summary>
        /// <returns><see cref="DirectoryEntry">System.DirectoryServices.DirectoryEntry</see> instance representing the computer account in AD.</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            // A new entry is created on every call; the caller owns and disposes it.
            return new DirectoryEntry(LdapPath.Value);
        }

        /// <summary>
        /// Gets the value of the attribute with the given name from active directory
        /// </summary>
        /// <param name="attributeName">Name of the attribute to fetch</param>
        /// <returns>Value of the attribute or null if the attribute could not be found</returns>
        public Object GetAttribute(string attributeName)
        {
            lock (_lockObject)
            {
                if (!_attributeCache.ContainsKey(attributeName))
                {
                    using (var directoryEntry = GetDirectoryEntry())
                    {
                        // Loading only the requested attribute avoids fetching the default
                        // attribute set. Value is the single value, or an object[] when the
                        // attribute holds several.
                        directoryEntry.RefreshCache(new[] { attributeName });
                        // A missing attribute is cached as null, so it is not read again for this
                        // instance.
                        _attributeCache.Add(attributeName, directoryEntry.Properties.Contains(attributeName) ? directoryEntry.Properties[attributeName].Value : null);
                    }
                }

                return _attributeCache[attributeName];
            }
        }

        private void InitializeFromGuid(string name)
        {
            try
            {
                _nameGuid = new NameGuid(name);
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(String.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known computer.", name), ex);
            }
            // Only parsing is wrapped; errors from resolving the GUID to a sam-compatible name
            // propagate as thrown.
            _nameSamCompatible = _nameGuid.GetSamCompatibleName();
        }

        private void InitializeFromFlatName(string name)
        {
            try
            {
                _nameFlat = new NameFlat(name);
            }
            catch (Exception ex) 
            {
                throw new InvalidNameFormatException(String.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known computer.", name), ex);
            }
            _nameSamCompatible = _nameFlat.GetSamCompatibleName();
        }
        
        private void InitializeFromSamName(string name)
        {
            // A bare SAM name is qualified with the current user's domain before translation, so
            // "PC1$" becomes "EXAMPLE\PC1$".
            var argument = DomainIdentity.FromCurrentUser().FlatName + "\\" + name;
            try
            {
                _nameSamCompatible = new NameSamCompatible(NameTranslater.Translate(argument, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.SamCompatible));
                _nameSam = new ComputerNameSam(name);
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(String.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known user or computer.", name), ex);
            }
        }
        
        private void InitializeFromLdapPath(string name)
        {
            try
            {
                _nameLdapPath = new NameLdapPath(name);
                _nameDistinguished = _nameLdapPath.ToDistinguishedName();
                _nameSamCompatible = new NameSamCompatible(NameTranslater.Translate(_nameDistinguished.Value, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(String.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", name), ex);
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
                throw new InvalidNameFormatException(String.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known computer.", name), ex);
            }
        }

        private void InitializeFromDnsName(string name)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);

            // Splits at the first dot only, so "pc1.example.local" gives host "pc1" and domain
            // "example.local". The name needs at least one dot.
            var nameParts = name.Split(new[] { '.' }, 2);
            var hostname = nameParts[0];
            var domainName = nameParts[1];

            ComputerNameSearchResult searchResult = null;

            // A failed domain search is only logged and the global catalog is tried next.
            // Construction fails with InvalidNameFormatException only when both find nothing.
            try
            {
                searchResult = FindComputerInDomain(name, domainName, hostname);
            }
            catch (Exception ex)
            {
                Tracer.Log("Attempt to initialize from dns name '{0}' by treating '{1}' as domain name failed ('{2}'). Will attempt to search global catalog instead.", name, domainName, ex.Message);
            }

            if (searchResult == null)
            {
                try
                {
                    searchResult = FindComputerInGlobalCatalog(name, hostname);
                }
                catch (Exception ex)
                {
                    Tracer.Log("Attempt to search globacl catalog for '{0}' failed ('{1}').", name, ex.Message);
                }
            }
            if (searchResult == null)
            {

                throw Tracer.LogExit(LogLevels.ExtraVerbose, new InvalidNameFormatException("No computer with the dns name '" + name + "' could be found."));
            }

            // The search already gave the flat and DNS names, so those properties need no further
            // lookup.
            _nameFlat = new NameFlat(searchResult.Cn);
            _nameDns = NameDns.FromComputer(searchResult.DNSHostName);
            InitializeFromDistinguishedName(searchResult.DistinguishedName);

            Tracer.LogExit(LogLevels.ExtraVerbose);
        }

        private static ComputerNameSearchResult FindComputerInDomain(string name, string domainName, string computerName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name, domainName, computerName);
            var domain = new DomainIdentity(domainName);
            // Matches either the full DNS host name or the bare host name, so an object with no
            // dNSHostName can still be found by name. Both values are escaped before they go into
            // the filter.
            var ldapSearchFilter = string.Format("(&(objectCategory=computer)(|(dNSHostName={0})(name={1})))", EscapeLdapFilterValue(name), EscapeLdapFilterValue(computerName));

            // With several matches, only the first is used.
            var entry = Dalnovik.ActiveDirectory.DirectorySearcher.FindDirectoryObjects(domain.DistinguishedName.Value, new[] { "dNSHostName", "cn" }, ldapSearchFilter, true, domain.DnsName.Value).FirstOrDefault();
            if (entry == null)
            {
                return null;
            }

            var cn = entry.ReadString("cn");
            var distinguishedName = entry.DistinguishedName;

            // Falls back to the searched name when the object has no dNSHostName.
            var dnsHostName = entry.ReadString("dNSHostName") ?? name;

            return Tracer.LogExit(LogLevels.ExtraVerbose, new ComputerNameSearchResult(cn, distinguishedName, dnsHostName));
        }

        private static ComputerNameSearchResult FindComputerInGlobalCatalog(string name, string computerName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name, computerName);
            using (var forest = Forest.GetCurrentForest())
            using (var gc = forest.FindGlobalCatalog())
            using (var searcher = gc.GetDirectorySearcher())
            {
                // Setting a page size makes the search paged, so the server's result size limit
                // does not cut it short.
                searcher.PageSize = 1000;
                var filter = string.Format("(&(objectCategory=computer)(|(dNSHostName={0})(name={1})))", EscapeLdapFilterValue(name), EscapeLdapFilterValue(computerName));
                searcher.Filter = filter;
                searcher.SearchScope = SearchScope.Subtree;
                searcher.Sort.Direction = SortDirection.Ascending;
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "dNSHostName" });
                Tracer.Log(LogLevels.ExtraVerbose, "Searching GC with filter '{0}'", filter);

                var entry = searcher.FindAll().Cast<SearchResult>().FirstOrDefault();

                if (entry == null)
                {
                    return Tracer.LogExit(LogLevels.ExtraVerbose, (ComputerNameSearchResult)null);
                }
                Tracer.Log(LogLevels.ExtraVerbose, "Found '{0}'", entry.Path);
                var cn = ReadStringFromSearchResult(entry, "cn");
                var distinguishedName = GcPathToDistinguishedName(entry.Path);

                var dnsHostName = ReadStringFromSearchResult(entry, "dNSHostName");
                if (String.IsNullOrEmpty(dnsHostName))
                {
                    //it should't really be null at this point, but just in case fall back to the search term (probably won't work)
                    dnsHostName = name;
                }

                return Tracer.LogExit(LogLevels.ExtraVerbose, new ComputerNameSearchResult(cn, distinguishedName, dnsHostName));
            }
        }

        /// <summary>
        /// Escapes the four filter metacharacters and NUL as a backslash and two hex digits, so
        /// "pc(1)*" becomes "pc\281\29\2a". Other characters pass through. Null returns null, which
        /// string.Format renders as empty text.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Just reads a object's attributes as string without having to deal with results
        /// </summary>
        /// <param name="entry">the result to read from</param>
        /// <param name="attributeName">the attribute's name</param>
        /// <returns>string value or null</returns>
        public static string ReadStringFromSearchResult(SearchResult entry, string attributeName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, attributeName);
            var attribute = entry.Properties[attributeName];
            // A missing or empty attribute gives null. So does a first value that is not a string,
            // such as a byte array.
            if (attribute == null || attribute.Count == 0)
            {
                return Tracer.LogExit(LogLevels.ExtraVerbose, (string)null);
            }
            var result = attribute[0] as string;
            return Tracer.LogExit(LogLevels.ExtraVerbose, result);
        }

        private static string GcPathToDistinguishedName(string gcPath)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, gcPath);
            Match match = Regex.Match(gcPath, @"(?<!\\)/", RegexOptions.RightToLeft);
            if (!match.Success)
            {
                var error = string.Format("Cannot convert '{0}' to a distinguished name because it is not a valid GC path", gcPath);

                throw Tracer.LogExit(LogLevels.ExtraVerbose, new InvalidNameFormatException(error));
            }

            var result = gcPath.Substring(match.Index + 1);
            return Tracer.LogExit(LogLevels.ExtraVerbose, result);
        }

        /// <summary>
        /// Returns the <see cref="DnsName">DnsName</see> or <see cref="NameSamCompatible">NameSamCompatible</see> value if the instance has no <see cref="DnsName">DnsName</see>
        /// </summary>
        /// <returns>DnsName or SAM compatible name as a string based on the above rules</returns>
        public override string ToString()
        {
            // Reading DnsName may query the directory for dNSHostName.
            return HasDnsName ? DnsName.Value : _nameSamCompatible.Value;
        }
    }
}
