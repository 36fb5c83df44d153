/*
 * Resolves a directory user given in one of several name forms to a single SAM-compatible name and
 * derives the other forms from it on demand. The constructor tests the input as principal name,
 * LDAP path, distinguished name, SID and SAM name in that order, otherwise treating it as a flat
 * name. Most initializers translate through NameTranslater, mapping native error 1317 to
 * UserMissingException and other failures to InvalidNameFormatException. Most initializers keep
 * the parsed input in its cache field; the getters translate from SamCompatibleName on first use
 * and cache the result. Directory attributes are read through a fresh DirectoryEntry and cached
 * per name under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
    public class UserIdentity
    {
        /// <summary>
        /// Attribute values keyed by attribute name with the default case-sensitive comparer, so
        /// "mail" and "Mail" are fetched and stored separately. A null value records an attribute
        /// the entry lacks.
        /// </summary>
        private readonly Dictionary<string, object> _attributeCache = new Dictionary<string, object>();
        /// <summary>
        /// Guards only _attributeCache; the lazy name getters below do not take it.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Every constructor path that returns normally has set this, and every derived name and
        /// ToString build on it. The public setter can replace it later, but names already cached
        /// in the fields below are not refreshed.
        /// </summary>
        [NotNull]
        public NameSamCompatible SamCompatibleName { get; set; }

        /// <summary>
        /// Cache fields: each stays null until its first read, or until an initializer fills the
        /// one that matches the input's form.
        /// </summary>
        [CanBeNull]
        private DomainIdentity _domainIdentity;

        [CanBeNull]
        private NameDistinguished _nameDistinguished;

        [CanBeNull]
        private NameFlat _nameFlat;

        [CanBeNull]
        private NameLdapPath _nameLdapPath;

        [CanBeNull]
        private UserNamePrincipal _namePrincipal;

        [CanBeNull]
        private NameSid _nameSid;


        public UserIdentity(string name)
        {
            // Null and empty input both raise InvalidNameFormatException before any format test.
            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidNameFormatException("The name cannot be empty");
            }
            // The order decides the form when a string would pass more than one IsValidFormat
            // test: the first match wins, and anything matching none is treated as a flat name.
            if (UserNamePrincipal.IsValidFormat(name))
            {
                InitializeFromPrincipalName(name);
            } else if (NameLdapPath.IsValidFormat(name))
            {
                InitializeFromLdapPath(name);
            }else if (NameDistinguished.IsValidFormat(name))
            {
                InitializeFromDistinguishedName(name);
            }else if (NameSid.IsValidFormat(name))
            {
                InitializeFromSid(name);
            }else if (NameSamCompatible.IsValidFormat(name))
            {
                if (IsLocalAccount(name)) throw new LocalUserException();
                InitializeFromSamName(name);
            }
            else
            {
                InitializeFromFlatName(name);
            }
        }

        public NameFlat FlatName
        {
            get
            {
                // Built from the flat part of SamCompatibleName without any directory call.
                if (_nameFlat == null) _nameFlat = new NameFlat(SamCompatibleName.FlatName);
                return _nameFlat;
            }

        }

        public UserNamePrincipal PrincipalName
        {
            get
            {
                if (_namePrincipal == null)
                {
                    // Translates the SAM name to a user principal name on first use. If the
                    // translation throws, nothing is cached and the next read tries again.
                    string userPrincipalname = NameTranslater.Translate(SamCompatibleName.Value,
                        ExtendedNameFormat.SamCompatible,
                        ExtendedNameFormat.UserPrincipal);
                    _namePrincipal = new UserNamePrincipal(userPrincipalname);
                }
                return _namePrincipal;
            }
        }


        public NameSid Sid
        {
            get
            {
                if (_nameSid == null)
                {
                    // Skipped when the input was a SID, since InitializeFromSid already filled
                    // _nameSid.
                    _nameSid = NameSid.FromSamName(SamCompatibleName);
                }
                return _nameSid;
            }
        }

        public NameDistinguished DistinguishedName
        {
            get
            {
                if (_nameDistinguished == null)
                {
                    // The first read costs a translation to the fully qualified distinguished
                    // name; LdapPath is built from this result.
                    string translatedFqdn = NameTranslater.Translate(this.SamCompatibleName.Value,
                                                                     ExtendedNameFormat.SamCompatible,
                                                                     ExtendedNameFormat.
                                                                         FullyQualifiedDistinguishedName);
                    _nameDistinguished = new NameDistinguished(translatedFqdn);
                }
                return _nameDistinguished;
            }
        }

        public NameLdapPath LdapPath
        {
            get
            {
                if (_nameLdapPath == null)
                {
                    // Derived from DistinguishedName, so the first read here can trigger that
                    // translation too. An LDAP-path input skips both, since its initializer fills
                    // both fields.
                    _nameLdapPath = DistinguishedName.ToLdapPath();
                }
                return _nameLdapPath;
            }
        }

        public string DomainFlatName
        {
            get { return SamCompatibleName.DomainFlatName; }
        }

        public string DomainDnsName
        {
            get { return SamCompatibleName.DomainDnsName; }
        }

        public DomainIdentity Domain
        {
            get
            {

                if (_domainIdentity == null)
                {
                    // Built from the domain's DNS name, taken from the SAM name.
                    _domainIdentity = new DomainIdentity(SamCompatibleName.DomainDnsName);
                }
                return _domainIdentity;
            }
        }

        public string DomainDistinguishedName
        {
            get { return SamCompatibleName.DomainDistinguishedName; }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            // Creates a new DirectoryEntry on every call; GetAttribute disposes the one it gets.
            return new DirectoryEntry(LdapPath.Value);
        }

        public object GetAttribute(string attributeName)
        {
            lock (_lockObject)
            {
                // Queries the directory only for an attribute name not yet cached. A null name
                // makes the dictionary lookup throw ArgumentNullException.
                if (!_attributeCache.ContainsKey(attributeName))
                {
                    using (DirectoryEntry entry = GetDirectoryEntry())
                    {
                        // Loads just this one attribute into the entry's property cache instead of
                        // all of them.
                        entry.RefreshCache(new string[] { attributeName });
                        if (entry.Properties.Contains(attributeName))
                        {
                            _attributeCache.Add(attributeName, entry.Properties[attributeName].Value);    
                        }
                        else
                        {
                            // Caching null for an absent attribute stops repeated directory
                            // queries for it.
                            _attributeCache.Add(attributeName, null);    
                        }
                    }
                }

                // The lock is held across the directory call, so concurrent callers wait even for
                // attributes already cached.
                return _attributeCache[attributeName];
            }
        }

        private static bool IsLocalAccount(string samName)
        {
            // Prefix test only: the name must start with the local flat name followed by a
            // backslash.
            return samName.StartsWith(LocalComputerInformation.FlatName + "\\", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Creates an instance for the user running the current process
        /// </summary>
        /// <returns></returns>
        public static UserIdentity FromCurrent()
        {
            // Asks the OS for the process user's SAM name, then parses it through the normal
            // constructor path. A process running under a local account therefore gets
            // LocalUserException.
            string samName = GetCurrentUserName(ExtendedNameFormat.SamCompatible);
            return new UserIdentity(samName);
        }


        /// <summary>
        /// Get the original caller from IIS, Mail server or other
        /// </summary>
        /// <returns>	
        /// Returns the identity of the caller of the current thread.
        /// Throws an ArgumentException if the caller is unknown</returns>
        public static UserIdentity FromOriginalCaller()
        {
            // Uses the thread principal rather than the process account. A null identity or empty
            // name is rejected before parsing, and the name then goes through the same format
            // tests.
            IIdentity identity = Thread.CurrentPrincipal.Identity;
            if (identity == null || string.IsNullOrEmpty(identity.Name)) throw new ArgumentException("Caller identity is unknown");
            return new UserIdentity(identity.Name);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Identity.InvalidNameFormatException.#ctor(System.String,System.Exception)")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Identity.InvalidNameFormatException.#ctor(System.String)")]
        private void InitializeFromFlatName(string name)
        {
            //Take the local domain
            string localDomainFlatName = DomainIdentity.FromCurrentUser().FlatName;
            string flatName = localDomainFlatName + "\\" + name;
            try
            {
                // SAM-to-SAM translation succeeds only if the qualified name resolves, and the
                // translator's output becomes the stored name.
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(flatName, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.SamCompatible));
            }
            catch (Exception firstException)
            {
                //Try to get it from somewhere else
                try
                {
                    // The second attempt lets the translator determine the format of the bare,
                    // unqualified name.
                    SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(name,
                                                                            ExtendedNameFormat.Unknown,
                                                                            ExtendedNameFormat.SamCompatible));
                }
                catch (System.ComponentModel.Win32Exception w)
                {
                    // Only the second attempt's errors are inspected. Error 1317 gives
                    // UserMissingException wrapping that Win32 error, while any other error gives
                    // InvalidNameFormatException whose inner exception is the first attempt's
                    // failure.
                    if (w.NativeErrorCode == 1317) throw new UserMissingException(string.Format(CultureInfo.InvariantCulture, String.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known user or computer.",
                                                                                              name)), w);
                    throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known user or computer.",
                                                                       name), firstException);
                    
                } catch (Exception)
                {
                    throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The name {0} could not be interpreted as a known user or computer.",
                                                                       name), firstException);
                }
                
            }
        }

        private void InitializeFromSid(string name)
        {
             // There is no try block here, so failures from NameSid or ToSamName reach the caller
             // unwrapped. The parsed SID stays cached for the Sid getter.
             _nameSid = new NameSid(name);
            SamCompatibleName = _nameSid.ToSamName();
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Identity.InvalidNameFormatException.#ctor(System.String,System.Exception)")]
        private void InitializeFromLdapPath(string name)
        {
            try
            {
                // Caches both the LDAP path and its distinguished name, so the LdapPath and
                // DistinguishedName getters need no later translation.
                _nameLdapPath = new NameLdapPath(name);
                _nameDistinguished = _nameLdapPath.ToDistinguishedName();
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(_nameDistinguished.Value, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (System.ComponentModel.Win32Exception w)
            {
                // Error 1317 becomes UserMissingException. Other Win32 errors and any other
                // exception, including a failure to parse the path, become
                // InvalidNameFormatException with the cause kept as the inner exception.
                if (w.NativeErrorCode == 1317) throw new UserMissingException(string.Format(CultureInfo.InvariantCulture, "The user {0} does not exsist", name), w);
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user LDAP path", name), w);
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user LDAP path", name), e);
            }

        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Identity.InvalidNameFormatException.#ctor(System.String,System.Exception)")]
        private void InitializeFromDistinguishedName(string name)
        {
            // Constructed outside the try, so a parse failure here is thrown as is rather than
            // wrapped.
            _nameDistinguished = new NameDistinguished(name);
            try
            {
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(name, ExtendedNameFormat.FullyQualifiedDistinguishedName, ExtendedNameFormat.SamCompatible));
            }
            catch (System.ComponentModel.Win32Exception w)
            {
                if (w.NativeErrorCode == 1317) throw new UserMissingException(string.Format(CultureInfo.InvariantCulture, "The ldap path '{0}' does not exsist", name), w);
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", name), w);
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", name), e);
            }

        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Diagnostics.Tracer.LogExit(System.Object[])"),
         SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Identity.InvalidNameFormatException.#ctor(System.String,System.Exception)")]
        private void InitializeFromPrincipalName(string userInput)
        {
            // Entrance is traced with the raw input. Only the success path and the non-Win32
            // failure path trace an exit; the Win32 branches throw without one.
            Tracer.LogEntrance(userInput);
            // Cached so PrincipalName returns the input as given rather than a translated value.
            _namePrincipal = new UserNamePrincipal(userInput);
            try
            {
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(userInput, ExtendedNameFormat.UserPrincipal, ExtendedNameFormat.SamCompatible));
            } 
            catch (System.ComponentModel.Win32Exception w)
            {
                if (w.NativeErrorCode == 1317) throw new
                        UserMissingException(string.Format(CultureInfo.InvariantCulture, "The user '{0}' does not exsist", userInput), w);
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", userInput), w);
            }
            catch (Exception e)
            {
                var ex = new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", userInput), e);
                Tracer.LogExit(ex);
                throw ex;
            }
            Tracer.LogExit();
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Dalnovik.Identity.InvalidNameFormatException.#ctor(System.String,System.Exception)")]
        private void InitializeFromSamName(string userInput)
        {
            try
            {
                // Although the input and output formats are both SAM, the translation succeeds
                // only for a name the directory resolves. Its result, not the raw input, becomes
                // SamCompatibleName.
                SamCompatibleName = new NameSamCompatible(NameTranslater.Translate(userInput, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.SamCompatible));
            } catch (System.ComponentModel.Win32Exception w)
            {
                if (w.NativeErrorCode == 1317) throw new UserMissingException(string.Format(CultureInfo.InvariantCulture, "The user {0} does not exsist", userInput), w);
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", userInput), w);
            }
            catch (Exception ex)
            {
                throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "Could not convert {0} to a user SAM name", userInput), ex);
            }
               
        }

        public override string ToString()
        {
            // The identity prints as its canonical SAM name.
            return SamCompatibleName.ToString();
        }



        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke"),SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ComponentModel.Win32Exception.#ctor(System.Int32)")]
        private static string GetCurrentUserName(ExtendedNameFormat format)
        {
            // Two-call pattern: the first call passes no buffer and a zero length so that
            // GetUserNameEx reports the required length in noOfChars. Its return value is ignored,
            // and the next line sizes the buffer from that length.
            int noOfChars = 0;
            NativeMethods.GetUserNameEx(format, null, ref noOfChars);
            StringBuilder builder = new StringBuilder(noOfChars);
            int returnCode = NativeMethods.GetUserNameEx(format, builder, ref noOfChars);
            // A zero return means failure; SetLastError on the import keeps the native error
            // readable by GetLastWin32Error for the exception.
            if (returnCode == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return builder.ToString();
        }


        /// <summary>
        /// Holds the secur32.dll import; CharSet.Unicode makes the StringBuilder receive wide
        /// characters.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1060:MoveP/InvokesToNativeMethodsClass"), SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
        static class NativeMethods
        {
            /// <summary>
            /// Function from secur32.dll that retrieves the name of the calling user in the specified format.
            /// </summary>
            /// <param name="nameFormat">[in]  Specifies the format of the returned name</param>
            /// <param name="lpNameBuffer">[out] Pointer to a buffer that receives the name in the specified format of the object.</param>
            /// <param name="len">[in, out] Specifies the number of characters available in the buffer.</param>
            /// <returns>
            /// If the function succeeds, the return value is a nonzero number. If the function fails, the return value is zero
            /// </returns>
            [DllImport("secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetUserNameEx", SetLastError = true)]
            internal static extern int GetUserNameEx(
                ExtendedNameFormat nameFormat,
                StringBuilder lpNameBuffer,
                ref int len
            );
        }
    }
}
