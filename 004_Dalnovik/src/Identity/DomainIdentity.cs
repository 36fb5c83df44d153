/*
 * Resolves a domain name given as an LDAP path, distinguished name, DNS name or flat name into one
 * identity keyed on its DNS name, and derives the other forms on demand. The constructor tries
 * these formats in that order and either sets DnsName or throws. The flat, distinguished and LDAP
 * forms are computed lazily from DnsName through NameTranslater and cached in fields; the LDAP and
 * distinguished-name initializers fill those fields up front. Equality and hashing use the DNS
 * name without regard to case. A static method lists trusted domains through Netapi32 once and
 * reuses that list on later calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;
namespace Dalnovik.Identity
{
    public class DomainIdentity
    {
        /// <summary>
        /// Cache of trusted domains, filled by the first successful GetAllTrustedDomains call; it
        /// stays null until then, and later calls return this same list.
        /// </summary>
        private static List<DomainIdentity> _domains;
        public DomainIdentity(string name)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);
            if (string.IsNullOrEmpty(name))
                throw Tracer.LogExit(LogLevels.ExtraVerbose, new ArgumentException("name must be provided", "name"));

            // Order matters: LDAP paths and distinguished names are recognized by their format,
            // while a DNS name is attempted by translation. An InvalidNameFormatException from
            // that attempt falls back to treating the input as a flat name, and a failure there
            // propagates out of the constructor.
            if (NameLdapPath.IsValidFormat(name))
                InitializeFromLdapPath(name);
            else if (NameDistinguished.IsValidFormat(name))
                InitializeFromDistinguishedName(name);
            else
            {
                try
                {
                    InitializeFromDnsName(name);
                }
                catch (InvalidNameFormatException)
                {
                    InitializeFromFlatName(name);
                }
            }
            Tracer.LogExit(LogLevels.ExtraVerbose);
        }
        public NameDns DnsName { get; private set; }

        /// <summary>
        /// Puts a DNS domain name in canonical form by ensuring a trailing slash:
        /// "corp.example.com" becomes "corp.example.com/", and a name already ending in "/" is
        /// returned unchanged.
        /// </summary>
        private static string DnsNameToTranslatable(string dnsName)
        {
            if(string.IsNullOrEmpty(dnsName))
                throw new ArgumentException("Dnsname must not be null or empty.", "dnsName");

            if (!dnsName.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                dnsName += "/";
            return dnsName;
        }

        private DomainNameFlat _nameFlat;
        public DomainNameFlat FlatName
        {
            get
            {
                // Computed on first read and cached; if translation throws, nothing is stored, so
                // the next read tries again.
                return _nameFlat ?? (_nameFlat = CreateDomainNameFlat());
            }
        }
        private DomainNameFlat CreateDomainNameFlat()
        {

            string dnsFormattedName = DnsName.Value;
            Tracer.Log(LogLevels.ExtraVerbose, "Dns Name: '{0}'", dnsFormattedName);
            string canonicalFormattedName = DnsNameToTranslatable(dnsFormattedName);
           
            // Converts the canonical name to its SAM-compatible form, which DomainNameFlat then
            // wraps.
            string samCompatible = NameTranslater.Translate(canonicalFormattedName, ExtendedNameFormat.Canonical, ExtendedNameFormat.SamCompatible);
            Tracer.Log(LogLevels.ExtraVerbose, "Sam Compatible: '{0}'", samCompatible);
            return new DomainNameFlat(samCompatible);
        }


        private NameDistinguished _nameDistinguished;
        public NameDistinguished DistinguishedName
        {
            get
            {
                // Translated lazily from the canonical DNS name to a fully qualified distinguished
                // name, unless InitializeFromDistinguishedName or InitializeFromLdapPath already
                // filled the field.
                return _nameDistinguished ?? (_nameDistinguished = new NameDistinguished(NameTranslater.Translate(DnsNameToTranslatable(DnsName.Value), ExtendedNameFormat.Canonical, ExtendedNameFormat.FullyQualifiedDistinguishedName)));
            }
        }

        private NameLdapPath _nameLdapPath;
        public NameLdapPath LdapPath
        {
            get
            {
                // Derived from DistinguishedName, so reading it may trigger that translation
                // first.
                return _nameLdapPath ?? (_nameLdapPath = DistinguishedName.ToLdapPath(null));
            }
        }

        public bool Equals(DomainIdentity other)
        {
            if (ReferenceEquals(null, other)) return false;
            // Compares DNS names after upper-casing both with the invariant culture, so
            // "Corp.Example.com" and "CORP.EXAMPLE.COM" are equal; GetHashCode uses the same key.
            return ReferenceEquals(this, other) || Equals(other.DnsName.Value.ToUpperInvariant(), DnsName.Value.ToUpperInvariant());
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact type, so an instance of a derived class never equals a
            // DomainIdentity here.
            return obj.GetType() == typeof(DomainIdentity) && Equals((DomainIdentity)obj);
        }
        public override int GetHashCode()
        {
            return DnsName.Value.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return DnsName.Value;
        }

        private void InitializeFromFlatName(string name)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);
            string nameFormatted = name;
            // SAM-compatible domain names end with a backslash, so "CORP" is sent as "CORP\" and
            // "CORP\" is kept as is.
            if (!name.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                nameFormatted += "\\";
            try
            {
                string translated = NameTranslater.Translate(nameFormatted, ExtendedNameFormat.SamCompatible, ExtendedNameFormat.Canonical);
                Tracer.Log(LogLevels.ExtraVerbose, "Translated: '{0}' -> '{1}'", nameFormatted, translated);
                DnsName = NameDns.FromDomain(translated);
            }
            catch (Exception e)
            {
                // Any translation failure is wrapped as InvalidNameFormatException with the
                // original error as the inner exception.
                throw Tracer.LogExit(LogLevels.ExtraVerbose,
                                     new InvalidNameFormatException(
                                         string.Format(CultureInfo.InvariantCulture,
                                                       "Could not convert {0} to a domain flat name", name), e));
            }
            Tracer.LogExit(LogLevels.ExtraVerbose);
        }

        private void InitializeFromLdapPath(string name)
        {
            // Both cached forms are filled from the input before translation, so LdapPath and
            // DistinguishedName need no later lookup. The DNS name comes from translating the
            // distinguished name to canonical form.
            _nameLdapPath = new NameLdapPath(name);
            _nameDistinguished = _nameLdapPath.ToDistinguishedName();
            try
            {
                DnsName = NameDns.FromDomain(NameTranslater.Translate(_nameDistinguished.Value,
                                                                      ExtendedNameFormat.
                                                                          FullyQualifiedDistinguishedName,
                                                                      ExtendedNameFormat.Canonical));
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(
                    string.Format(CultureInfo.InvariantCulture,
                                  "Could not convert {0} to a domain LDAP path", name), e);
            }
        }
        private void InitializeFromDistinguishedName(string name)
        {
            // Caches the given distinguished name and derives DnsName from it; any failure is
            // rethrown as InvalidNameFormatException.
            _nameDistinguished = new NameDistinguished(name);
            try
            {
                DnsName = NameDns.FromDomain(NameTranslater.Translate(name,
                                                                      ExtendedNameFormat.
                                                                          FullyQualifiedDistinguishedName,
                                                                      ExtendedNameFormat.Canonical));
            }
            catch (Exception e)
            {
                throw new InvalidNameFormatException(
                    string.Format(CultureInfo.InvariantCulture,
                                  "Could not convert {0} to a domain distinguished name", name), e);
            }
        }

        public static DomainIdentity FromCurrentUser()
        {
            // Takes the DNS name of the current user's domain and passes it through the normal
            // constructor.
            string domain = Domain.GetCurrentDomain().Name;
            Tracer.Log(LogLevels.ExtraVerbose, "ThisUserDomain DnsName: '{0}'", domain);
            return new DomainIdentity(domain);
        }
        public static DomainIdentity FromCurrentComputer()
        {
            // Same as FromCurrentUser, but for the domain the local computer belongs to.
            string domain = Domain.GetComputerDomain().Name;
            Tracer.Log(LogLevels.ExtraVerbose, "ThisComputerDomain DnsName: '{0}'", domain);
            return new DomainIdentity(domain);
        }

        private void InitializeFromDnsName(string name)
        {
            Tracer.LogEntrance(LogLevels.ExtraVerbose, name);
            string nameFormatted = name;
            // Adds the trailing slash of canonical form before translating.
            if (!name.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                nameFormatted += "/";

            try
            {
                // Translating canonical to canonical only succeeds for a name the translator can
                // resolve, and it yields its canonical spelling. On failure, the
                // InvalidNameFormatException thrown below makes the constructor try the flat-name
                // form.
                string translated = NameTranslater.Translate(nameFormatted, ExtendedNameFormat.Canonical, ExtendedNameFormat.Canonical);
                Tracer.Log(LogLevels.ExtraVerbose, "Translated '{0}' -> '{1}'", name, translated);                       
                DnsName = NameDns.FromDomain(translated);
            }
            catch (Exception e)
            {
                throw Tracer.LogExit(LogLevels.ExtraVerbose,
                                     new InvalidNameFormatException(
                                         string.Format(CultureInfo.InvariantCulture,
                                                       "Could not convert {0} to a domain dns name.",
                                                       name), e));
            }
            Tracer.LogExit(LogLevels.ExtraVerbose);
        }

        public static IEnumerable<DomainIdentity> GetAllTrustedDomains()
        {
            Tracer.LogEntrance();
            // Enumeration runs on the first call, or on a call after a failed one; after that, all
            // callers share the cached result.
            if (_domains == null)
            {
                var result = new List<DomainIdentity>();
                IntPtr domainControllerInfoHandle = IntPtr.Zero;
                uint count;

                // enumerate all trusted domains
                const uint flags = (uint)(NativeMethods.DS_DOMAIN_TRUST_TYPE.DS_DOMAIN_IN_FOREST | NativeMethods.DS_DOMAIN_TRUST_TYPE.DS_DOMAIN_DIRECT_INBOUND | NativeMethods.DS_DOMAIN_TRUST_TYPE.DS_DOMAIN_DIRECT_OUTBOUND | NativeMethods.DS_DOMAIN_TRUST_TYPE.DS_DOMAIN_PRIMARY);
                // Requests domains in the local forest, directly inbound and outbound trusted
                // domains, and the primary domain: 0x1 | 0x20 | 0x2 | 0x8 = 0x2B.
                int hr = NativeMethods.DsEnumerateDomainTrusts(null, flags
                                            , out domainControllerInfoHandle, out count
                                            );
                // A nonzero return is a Win32 error code, reported with that code in a
                // Win32Exception.
                if (hr != 0)
                {
                    throw Tracer.LogExit(new Win32Exception(hr, "Error Enumerating Trusts"));
                }

                try
                {
                    // The buffer holds count DS_DOMAIN_TRUSTS entries laid out back to back; this
                    // pointer walks them while the original handle is kept for freeing.
                    IntPtr domainControllerInfo = domainControllerInfoHandle;
                    int structSize = Marshal.SizeOf(typeof(NativeMethods.DS_DOMAIN_TRUSTS));
                    for (int i = 0; i < count; i++)
                    {
                        // Copies one unmanaged entry into the managed struct, marshaling its
                        // string pointers into strings.
                        var dtiDomainControllerInfo = (NativeMethods.DS_DOMAIN_TRUSTS)Marshal.PtrToStructure(
                                 domainControllerInfo, typeof(NativeMethods.DS_DOMAIN_TRUSTS));

                        // construct the domain identity and add it to the list
                        try
                        {
                            // A domain whose name cannot be resolved is logged and skipped instead
                            // of failing the whole enumeration, so the list may hold fewer than
                            // count entries.
                            result.Add(new DomainIdentity(dtiDomainControllerInfo.DnsDomainName));
                        }
                        catch (Exception e)
                        {
                            Tracer.Log(e);
                        }
                        // Advances by the marshaled struct size, so entry i sits at the base
                        // address plus i times structSize.
                        domainControllerInfo = (IntPtr)((long)domainControllerInfo + structSize);
                    }
                    // Cached only after every entry has been processed.
                    _domains = result;
                }
                catch (Exception e)
                {
                    Tracer.Log("Error getting domain trusts");
                    Tracer.LogExit(e);
                    throw;
                }
                finally
                {
                    // Frees the buffer the enumeration allocated, whether or not processing
                    // succeeded.
                    NativeMethods.NetApiBufferFree(domainControllerInfoHandle);
                }
            }
            return Tracer.LogExit(_domains);
        }
        private static class NativeMethods
        {
            [Flags]
            public enum DS_DOMAIN_TRUST_TYPE : uint
            {
                /// Domain is a member of the forest where the trusting domain is in.
                DS_DOMAIN_IN_FOREST = 0x0001,

                /// Domain trusts the domain specified by trusting domain name
                DS_DOMAIN_DIRECT_OUTBOUND = 0x0002,

                /// Domain is root of a tree in the forest.
                DS_DOMAIN_TREE_ROOT = 0x0004,

                /// Domain is the primary domain of remoting server.
                DS_DOMAIN_PRIMARY = 0x0008,

                /// Windows 2000 (native mode) domain.
                DS_DOMAIN_NATIVE_MODE = 0x0010,

                /// Domain trusts the domain.
                DS_DOMAIN_DIRECT_INBOUND = 0x0020
            }

            /// <summary>
            /// Managed layout of one enumerated trust entry; the field order must match the native
            /// structure for PtrToStructure and the stride used above to be correct.
            /// </summary>
            public struct DS_DOMAIN_TRUSTS
            {
                [MarshalAs(UnmanagedType.LPTStr)]
                public readonly string NetbiosDomainName;
                [MarshalAs(UnmanagedType.LPTStr)]
                public readonly string DnsDomainName;
                public readonly uint Flags;
                public readonly uint ParentIndex;
                public readonly uint TrustType;
                public readonly uint TrustAttributes;
                public readonly IntPtr DomainSid;
                public readonly Guid DomainGuid;
            }

            /// <summary>
            /// CharSet.Auto selects the wide-character entry point on current Windows, matching the
            /// LPTStr string fields of DS_DOMAIN_TRUSTS.
            /// </summary>
            [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Auto,
                EntryPoint = "DsEnumerateDomainTrusts")]
            public static extern int DsEnumerateDomainTrusts(
                [MarshalAs(UnmanagedType.LPTStr)] string serverName,
                uint flags,
                out IntPtr domains,
                out uint domainCount);

            [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
            public static extern uint NetApiBufferFree(IntPtr buffer);
        }
    }
}
