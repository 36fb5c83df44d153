using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    /// <summary>
    /// This class carries meta-data about a specific user
    /// </summary>
    public class UserIdentity
    {
        // Private variables used in the class properties
        private DomainIdentity _domainIdentity;
        /// <summary>
        /// These names are filled lazily from SamCompatibleName on first read and never refreshed,
        /// so they can go stale if SamCompatibleName is reassigned later.
        /// </summary>
        private NameDistinguished _nameDistinguished;
        private NameFlat _nameFlat;
        private NameGuid _nameGuid;
        private NameLdapPath _nameLdapPath;
        private UserNamePrincipal _namePrincipal;
        private NameSid _nameSid;

        /// <summary>
        /// The keys use the default case-sensitive comparer, so "mail" and "Mail" are cached
        /// separately. A missing attribute is stored as null so the directory is not queried for it
        /// again.
        /// </summary>
        private readonly Dictionary<string, object> _attributeCache = new Dictionary<string, object>();
        private readonly object _lockObject = new object();


        /// <summary>
        /// Creates an instance of UserIdentity based on various
        /// types of identifiers that can be used per user.
        /// </summary>
        /// <param name="name"> The SamCompatible name, Flattened name,
        /// Security identifier, LDAP path or Distinguished Name</param>
        public UserIdentity(string name)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);

            // RE name may be a SID or a SAM account name.
            if (string.IsNullOrEmpty(name))
            {
                throw Tracer.LogExit(LogLevels.ExtraVerbose, new InvalidNameFormatException("The name cannot be empty"));
            }

            // An LDAP path or SID is parsed directly. When that yields a SAM name, the generic
            // translation and the format checks below are skipped.
            if (NameLdapPath.IsValidFormat(name))
            {
                InitializeFromLdapPath(name);
            }
            else if (NameSid.IsValidFormat(name))
            {
                InitializeFromSid(name);
            } 

        //If we have initialized from ldap path or sid there is no reason to initialize with the other formats
        if (SamCompatibleName == null) { SamCompatibleName = ConvertUnknownToSamName(name);}

            // This is reached only when no SAM name has been found yet. The first format that
            // matches wins, and anything matching none is treated as a bare account name.
            if (SamCompatibleName == null)
            {
                if (NameGuid.IsValidFormat(name))
                {
                    InitializeFromGuid(name);
                }
                else if (NameDistinguished.IsValidFormat(name))
                {
                    InitializeFromDistinguishedName(name);
                }
                else if (UserNamePrincipal.IsValidFormat(name))
                {
                    InitializeFromPrincipalName(name);
                }
                else if (NameSamCompatible.IsValidFormat(name))
                {
                    // A name prefixed with the local computer's flat name is rejected before any
                    // directory lookup.
                    if(IsLocalAccount(name))
                    {
                        throw Tracer.LogExit(LogLevels.ExtraVerbose, new LocalUserException());
                    }

                    InitializeFromSamName(name);
                }
                else
                {
                    InitializeFromFlatName(name);
                }
            }

            Tracer.LogExit(LogLevels.ExtraVerbose);
        }

        /// <summary>
        /// Converts a name in any format to a SAM name, going through its distinguished name. Any
        /// failure is only logged and returns null, so the constructor falls back to
        /// format-specific parsing.
        /// </summary>
        private static NameSamCompatible ConvertUnknownToSamName(string name)
        {
            try
            {
                NameDistinguished dn = new NameDistinguished(NameTranslater.Translate(name, ExtendedNameFormat.Unknown, ExtendedNameFormat.FullyQualifiedDistinguishedName));

                return new NameSamCompatible(NameTranslater.Translate(dn.Value, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (Exception e)
            {
                Tracer.Log("Could not translate the name '{0}' to a SAM Compatible name ({1})", name, e.Message);
            }

            return null;
        }
        /// <summary>
        /// Tests if two instances of <see cref="UserIdentity"/> are meta-data wise
        /// equal - regardless the fact than they may have been initialized
        /// by different type of names.
        /// </summary>
        /// <returns>True if it's the same user</returns>
        public bool Equals(UserIdentity other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.SamCompatibleName.Value.ToUpperInvariant(), SamCompatibleName.Value.ToUpperInvariant());
        }

        /// <summary>
        /// Tests if two instances of <see cref="UserIdentity"/> are meta-data wise
        /// equal - regardless the fact than they may have been initialized
        /// by different type of names.
        /// </summary>
        /// <returns>True if it's the same user, otherwize false.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // This is an exact type check, so an instance of a derived type never equals a
            // UserIdentity.
            if (obj.GetType() != typeof(UserIdentity)) return false;
            return Equals((UserIdentity)obj);
        }

        /// <summary>
        /// The has code used by the class is based on the <see cref="UserIdentity"/> instance's
        /// SAM Account Name.
        /// </summary>
        /// <returns>A has code representing the user.</returns>
        public override int GetHashCode()
        {
            // This must apply the same upper-invariant normalization as Equals so that equal
            // identities hash alike.
            return SamCompatibleName.Value.ToUpperInvariant().GetHashCode();
        }

        /// <summary>
        /// Gets the SAM name of the user used to initlialize the
        /// <see cref="UserIdentity"/> instance
        /// </summary>
        public NameSamCompatible SamCompatibleName { get; set; }
        /// <summary>
        /// Gets the flat name of the user.
        /// </summary>
        public NameFlat FlatName
        {
            get
            {
                return this._nameFlat ?? (this._nameFlat = new NameFlat(SamCompatibleName.FlatName));
            }

        }

        /// <summary>
        /// Gets the globally unique identifier (guid) of the user.
        /// </summary>
        public NameGuid Guid
        {
            get
            {
                // The GUID is translated from the SAM name on first read. There is no catch here,
                // so a translation exception reaches the caller of the getter, as it does for the
                // other derived names.
                return this._nameGuid ?? (this._nameGuid = new NameGuid(NameTranslater.Translate(SamCompatibleName.Value, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.UniqueId)));
            }
        }

        /// <summary>
        /// Gets the principal name (RFC 822) of the user.
        /// </summary>
        public UserNamePrincipal PrincipalName
        {
            get
            {
                return this._namePrincipal ?? (this._namePrincipal = new UserNamePrincipal(NameTranslater.Translate(SamCompatibleName.Value, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.UserPrincipal)));
            }
        }

        /// <summary>
        /// Gets the security identifier of the user.
        ///  </summary>
        public NameSid Sid
        {
            get
            {

                return this._nameSid ?? (this._nameSid = NameSid.FromSamName(SamCompatibleName));
            }
        }

        /// <summary>
        /// Gets the distinguished name of the user.
        /// </summary>
        public NameDistinguished DistinguishedName
        {
            get
            {
                return this._nameDistinguished ?? (this._nameDistinguished = new NameDistinguished(NameTranslater.Translate(SamCompatibleName.Value, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.FullyQualifiedDistinguishedName)));
            }
        }
        /// <summary>
        /// Gets the Lightweight Directory Access Protocol (LDAP) path of the user.
        /// </summary>
        public NameLdapPath LdapPath
        {
            get
            {
                // The path is built from DistinguishedName, so the first read may also trigger the
                // distinguished-name translation.
                return this._nameLdapPath ?? ( this._nameLdapPath = DistinguishedName.ToLdapPath(null));
            }
        }

        /// <summary>
        /// Gets the flat name of the domain where the user is a member of.
        /// </summary>
        public string DomainFlatName { get { return SamCompatibleName.DomainFlatName; }}
        /// <summary>
        /// Gets the DNS (Domain Name System) name of the domain where the user is a member of.
        /// </summary>
        public string DomainDnsName { get { return SamCompatibleName.DomainDnsName; } }
        /// <summary>
        /// Gets <see cref="DomainIdentity"/> meta-data of the domain where the user is a member of.
        /// </summary>
        public DomainIdentity Domain
        {
            get
            {
                return this._domainIdentity ?? (this._domainIdentity = new DomainIdentity(SamCompatibleName.DomainDnsName));
            }
        }

        /// <summary>
        /// Gets the distinguished name of the domain where the user is a member of.
        /// </summary>
        public string DomainDistinguishedName { get { return SamCompatibleName.DomainDistinguishedName; }        }

        /// <summary>
        /// Get the directory entry, a pointer to the object in the directory services, of the user.
        /// </summary>
        /// <returns>The directory entry of the user</returns>
        public DirectoryEntry GetDirectoryEntry()
        {
            // Each call returns a new entry, which the caller owns and must dispose.
            return new DirectoryEntry(LdapPath.Value);
        }

        /// <summary>
        /// Get the value of an attribute for the user.
        /// Gotten attribute values will be cached for performance.
        /// </summary>
        /// <param name="attributeName">The name of the attribute</param>
        /// <returns>The value of the attribute</returns>
        public object GetAttribute(string attributeName)
        {
            // The lock covers both the lookup and the directory read, so concurrent callers asking
            // for the same uncached attribute cause one read only.
            lock(this._lockObject)
            {
                if(!this._attributeCache.ContainsKey(attributeName))
                    using (DirectoryEntry de = this.GetDirectoryEntry())
                      {
                        // Only the requested attribute is loaded into the property cache instead
                        // of all attributes.
                        de.RefreshCache(new[] { attributeName });
                        // For a multi-valued attribute, Value is an object array; an absent
                        // attribute caches null.
                        this._attributeCache.Add(attributeName,
                                                  de.Properties.Contains(attributeName)
                                                      ? de.Properties[attributeName].Value
                                                      : null);
                    }

            
                return this._attributeCache[attributeName];
            }
        }

        /// <summary>
        /// Checks if a samname does refer to a local account or not.
        /// </summary>
        /// <param name="samName">The samname to check</param>
        /// <returns>True if the name does refer to a local account, otherwize false</returns>
        public static bool IsLocalAccount(string samName)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, samName);
            var domainName = LocalComputerInformation.FlatName;
            bool isLocalAccount = samName.StartsWith(domainName + "\\", StringComparison.OrdinalIgnoreCase);
            return Tracer.LogExit(LogLevels.ExtraVerbose, isLocalAccount);
        }

        private static class NativeMethods
        {
            [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int GetUserNameEx(ExtendedNameFormat nameFormat, System.Text.StringBuilder lpNameBuffer, ref int len);
        }

        /// <summary>
        /// Returns a a new UserIdentity instance that represents the current
        /// user in the computers current domain.
        /// </summary>
        public static UserIdentity FromCurrent()
        {
            // This takes the calling thread's Windows account from GetUserNameEx, which can differ
            // from the Thread.CurrentPrincipal name used by FromOriginalCaller.
            string name = GetCurrentUserName(ExtendedNameFormat.SamCompatible);
            return new UserIdentity(name);
        }
        /// <summary>
        /// Gets the identity of the original caller of the current thread
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public static UserIdentity FromOriginalCaller()
        {
            IIdentity primaryIdentity =
                Thread.CurrentPrincipal.Identity;

            // A null identity or an empty name, as with an unauthenticated principal, is rejected
            // before parsing.
            if(primaryIdentity == null || string.IsNullOrEmpty(primaryIdentity.Name))
            {
                throw new ArgumentException("Caller identity is unknown");
            }

            return new UserIdentity(primaryIdentity.Name);
        }
        private void InitializeFromGuid(string name)
        {
            try
            {
                this._nameGuid = new NameGuid(name);
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The name '{0}' could not be interpreted as a known user.",
                    name),e);
            }
            this.SamCompatibleName = this._nameGuid.GetSamCompatibleName();
        }

        private void InitializeFromFlatName(string name)
        {
            Tracer.Log(LogLevels.Verbose, "InitializeFromFlatName: '{0}'", name);
            // If it's not a known format it must be a SAM-compatible name without the+-sign.
            var possibleSamName = DomainIdentity.FromCurrentUser().FlatName + "\\" + name;
            Tracer.Log(LogLevels.Verbose, "InitializeFromFlatName, possibleSamName: '{0}'", possibleSamName);

            try
            {
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(possibleSamName, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.SamCompatible));
            }
            catch  (Exception e)
            {
                try
                {
                    // As a fallback, the translator guesses the format of the name as given.
                    SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(name,
                                                                 ExtendedNameFormat.Unknown,
                                                                 ExtendedNameFormat.SamCompatible));
                }
                catch (Win32Exception winException)
                {
                    // Native error 1317 from the fallback is reported as a missing user; any other
                    // failure becomes an invalid-format error.
                    if (winException.NativeErrorCode == 1317)
                        throw new UserMissingException(
                            string.Format(CultureInfo.InvariantCulture,
                                          string.Format(CultureInfo.InvariantCulture,
                                                        "The name {0} could not be interpreted as a known user.",
                                                        name)), winException);

                    throw new InvalidNameFormatException(
                        string.Format(CultureInfo.InvariantCulture,
                                      "The name {0} could not be interpreted as a known user.",
                                      name), e);
                }
                catch(Exception)
                {
                    throw new InvalidNameFormatException(
                   string.Format(CultureInfo.InvariantCulture,
                                 "The name {0} could not be interpreted as a known user.",
                                 name), e);
                }






            }

        }

        private void InitializeFromSid(string name)
        {
            // There is no catch here, so exceptions from NameSid reach the constructor's caller
            // unwrapped.
            _nameSid = new NameSid(name);
            SamCompatibleName = _nameSid.ToSamName();
        }

        private void InitializeFromLdapPath(string name)
        {
            try
            {
                _nameLdapPath = new NameLdapPath(name);
                // Both the path and the distinguished name are stored, so the LdapPath and
                // DistinguishedName getters do not translate again.
                _nameDistinguished = _nameLdapPath.ToDistinguishedName();
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(_nameDistinguished.Value, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (Win32Exception winEx)
            {
                // ThrowSpecificTranslationException always throws, so no initialization continues
                // past this catch.
                ThrowSpecificTranslationException(name, winEx, ExtendedNameFormat.FullyQualifiedDistinguishedName);
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(
                    string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user LDAP path", name), e);
            }

        }

        private void InitializeFromDistinguishedName(string name)
        {
            // This is built outside the try, so its own format exceptions are not wrapped.
            _nameDistinguished = new NameDistinguished(name);
            
            try
            {

                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(name, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (Win32Exception winEx)
            {
                ThrowSpecificTranslationException(name, winEx, ExtendedNameFormat.FullyQualifiedDistinguishedName);
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(
                    string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", name), e);
            }
        }

        private void InitializeFromPrincipalName(string userInput)
        {
            _namePrincipal = new UserNamePrincipal(userInput);
            try
            {
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(userInput, ExtendedNameFormat.UserPrincipal, ExtendedNameFormat.SamCompatible));
            }
            catch (Win32Exception winEx)
            {
                ThrowSpecificTranslationException(userInput, winEx, ExtendedNameFormat.UserPrincipal);
            }
            catch (Exception e)
            {
                var invalidFormat = new InvalidNameFormatException(
                    string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", userInput), e);
                throw invalidFormat;
            }
        }



        static bool IsSamWithDottedDomainName(string name)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);
            var domainName = GetDomainPartOfSamName(name);
            // A dot in the domain part marks a DNS domain name. A name without a backslash has an
            // empty domain part and returns false.
            return Tracer.LogExit(LogLevels.ExtraVerbose, domainName.Contains("."));
        }

        private static string SamWithDottedDomainNameToSam(string name)
        {
            Tracer.LogEntrance(LogLevels.Verbose, name);
            var domainName = GetDomainPartOfSamName(name);
            var userName = GetUserNamePartOfSamName(name);

            Tracer.Log(LogLevels.Verbose, "domainName: '{0}', userName: '{1}'", domainName, userName);

            DomainIdentity domain = new DomainIdentity(domainName);
            DomainNameFlat domainFlatName = domain.FlatName;

            Tracer.Log(LogLevels.Verbose, "domainSamCompatibleName: '{0}'", domainFlatName);

            return domainFlatName + "\\" + userName;
        }

        static string GetDomainPartOfSamName(string name)
        {
            int indexOfSlash = name.IndexOf("\\");
            return indexOfSlash < 0 ? string.Empty : name.Substring(0, indexOfSlash);
        }

        static string GetUserNamePartOfSamName(string name)
        {
            int indexOfSlash = name.IndexOf("\\");
            // A trailing backslash gives an empty user part ("DOM\" gives ""); with no backslash,
            // the whole name is the user part.
            if (indexOfSlash == name.Length - 1)
            {
                return string.Empty;
            }

            return indexOfSlash < 0 ? name : name.Substring(indexOfSlash + 1);
        }

        private void InitializeFromSamName(string userInput)
        {
            try
            {
                Tracer.Log(LogLevels.Verbose, "InitializeFromSamName UserInput: '{0}'", userInput);
                // A dotted domain is rewritten to flat-domain form before the SAM-to-SAM
                // translation.
                if (IsSamWithDottedDomainName(userInput))
                {
                    userInput = SamWithDottedDomainNameToSam(userInput);
                }
                var samName = NameTranslater.Translate(userInput, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.SamCompatible);
                Tracer.Log(LogLevels.Verbose, "SamCompatible: '{0}'", samName);
                SamCompatibleName = new NameSamCompatible(samName);
            }
            catch (Win32Exception winEx)
            {
                ThrowSpecificTranslationException(userInput, winEx, ExtendedNameFormat.SamCompatible);
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(
                    string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", userInput), e);
            }
        }

        private static void ThrowSpecificTranslationException(string userInput, Win32Exception exception, ExtendedNameFormat accountType)
        {
            // Native errors 1317 and 1355 become UserMissingException and every other code becomes
            // InvalidNameFormatException. This method never returns normally.
            if (exception.NativeErrorCode == 1317 || exception.NativeErrorCode == 1355)
            { 
                throw new UserMissingException(string.Format(CultureInfo.InvariantCulture, 
                "The user '{0}' does not exist", userInput), exception);
            }
            
            throw new InvalidNameFormatException(
                string.Format(CultureInfo.InvariantCulture, "Could not convert '{0}' ({1}) to SAM name.", userInput, accountType), exception);


        }

        /// <summary>
        /// Gets a string representation of the user identity.
        /// </summary>
        /// <returns>Returns the SAM compatible name of the user, which is a string.</returns>
        public override string ToString()
        {
            return SamCompatibleName.ToString();
        }

        static string GetCurrentUserName(ExtendedNameFormat format)
        {
            // The first call passes no buffer so that size receives the required length. Its
            // return code is deliberately not checked.
            var size = 0;
            NativeMethods.GetUserNameEx(format, null, ref size);
            var name = new System.Text.StringBuilder(size);

            // A zero return means failure; the error is read through GetLastWin32Error, which
            // relies on SetLastError in the import.
            var rc = NativeMethods.GetUserNameEx(format, name, ref size);
            if (rc == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return name.ToString();
        }
    }
}
