/*
 * Resolves an Active Directory domain name given as a distinguished name, LDAP path, DNS name or
 * flat name, and derives its other forms. Every constructor path sets DnsName, the canonical form
 * that the other properties are translated from. The flat, distinguished and LDAP-path forms are
 * built lazily through NameTranslater and cached in fields. Static factories start from the domain
 * of the current user or of the local computer.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Represents a AD Domain Identity. 
    /// </summary>
    public class DomainIdentity
    {
        private NameDistinguished _nameDistinguished;
        private DomainNameFlat _nameFlat;
        private NameLdapPath _nameLdapPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="DomainIdentity"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public DomainIdentity(string name)
        {
            // Formats are tried in this order, and a name matching none of the three checks is
            // treated as a flat domain name.
            if (NameDistinguished.IsValidFormat(name))
            {
                InitializeFromDistinguishedName(name);
            }
            else if (NameLdapPath.IsValidFormat(name))
            {
                InitializeFromLdapPath(name);
            }
            else if (DomainNameDns.IsValidFormat(name))
            {
                InitializeFromDnsName(name);
            }
            else
            {
                InitializeFromFlatName(name);
            }
        }

        /// <summary>
        /// Gets the Name of domain
        /// </summary>
        public DomainNameDns DnsName { get; private set; }
        
        public override string ToString()
        {
            return this.DnsName.Value;
        }
        
        /// <summary>
        /// Gets the Flat Name.
        /// </summary>
        public DomainNameFlat FlatName
        {
            get
            {
                if (_nameFlat == null)
                {
                    // Translates the domain's canonical name to SAM-compatible form on first
                    // access and reuses it afterwards.
                    _nameFlat = new DomainNameFlat(NameTranslater.Translate(DnsName.TranslationName, ExtendedNameFormat.Canonical, ExtendedNameFormat.SamCompatible));
                }
                return _nameFlat;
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
                    _nameDistinguished = new NameDistinguished(NameTranslater.Translate(DnsName.TranslationName, ExtendedNameFormat.Canonical, ExtendedNameFormat.FullyQualifiedDistinguishedName));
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
                    // Depends on DistinguishedName, so the first call may run that translation
                    // too.
                    _nameLdapPath = DistinguishedName.ToLdapPath();
                }
                return _nameLdapPath;
            }
        }

        private void InitializeFromFlatName(string name)
        {
            var translatableName = name;

            // A SAM-compatible name with an empty account part names the domain itself, so CORP
            // becomes CORP\ before translation; input already ending with a backslash is left as
            // is.
            if (!name.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
            {
                translatableName += "\\";
            }
            

            try
            {
                // A translation failure is rethrown as InvalidNameFormatException, with the
                // original exception kept as the inner exception.
                DnsName = new DomainNameDns(NameTranslater.Translate(translatableName, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.Canonical));
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a domain flat name", name), ex);
            }
        }

        private void InitializeFromLdapPath(string name)
        {
            // Parsing the path and deriving the distinguished name are outside the try, so their
            // exceptions reach the caller unwrapped. Both forms are kept, so DistinguishedName and
            // LdapPath need no translation later.
            _nameLdapPath = new NameLdapPath(name);
            _nameDistinguished = _nameLdapPath.ToDistinguishedName();

            try
            {
                DnsName = new DomainNameDns(NameTranslater.Translate(_nameDistinguished.Value, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.Canonical));
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", name), ex);
            }
        }

        private void InitializeFromDistinguishedName(string name)
        {
            _nameDistinguished = new NameDistinguished(name);
            // There is no try here, so a failed translation propagates as thrown rather than as
            // InvalidNameFormatException.
            DnsName = new DomainNameDns(NameTranslater.Translate(name, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.Canonical));
        }

        /// <summary>
        /// Returns the domain name of the current logged in domain user
        /// </summary>
        /// <returns>The domain identity of the current user.</returns>
        public static DomainIdentity FromCurrentUser()
        {
            // GetCurrentDomain names the current user's domain by its DNS name, and the
            // constructor classifies that string like any other input.
            return new DomainIdentity(Domain.GetCurrentDomain().Name);
        }

        /// <summary>
        /// Returns the domain name of the current domain joined computer
        /// </summary>
        /// <returns>The domain identity of the current computer.</returns>
        public static DomainIdentity FromCurrentComputer()
        {
            // Domain.GetComputerDomain throws when the local computer is not joined to a domain.
            return new DomainIdentity(Domain.GetComputerDomain().Name);
        }


        private void InitializeFromDnsName(string name)
        {
            var translatableName = name;

            // A domain's canonical form is its DNS name followed by a slash, so corp.example.com
            // becomes corp.example.com/. Translating Canonical to Canonical sends it through
            // NameTranslater, so a domain it cannot resolve fails here.
            if (!name.EndsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                translatableName += "/";
            }

            try
            {
                DnsName = new DomainNameDns(NameTranslater.Translate(translatableName, ExtendedNameFormat.Canonical, ExtendedNameFormat.Canonical));
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a domain dns name", name), ex);
            }
        }
    }
}
