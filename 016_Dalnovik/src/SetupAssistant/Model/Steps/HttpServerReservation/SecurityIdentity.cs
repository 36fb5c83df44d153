/*
 * Translates between account names and string SIDs through the local security authority. Each
 * lookup opens a policy handle and makes one native lookup for a single item. It then copies the
 * answer into managed strings. A finally block then frees the native input, the buffers the LSA
 * returned and the handle. Failed statuses become a Win32Exception through CheckStatus; the one
 * exception is a SID that maps to no account, which becomes an identity using the SID string as
 * its name.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary>
    /// An account with its SID, resolved through the local security authority (LSA) in either
    /// direction.
    /// </summary>
    public class SecurityIdentity
    {
        private const uint StatusNoneMapped = 0xC0000073;
        /// <summary>
        /// LSA lengths are in bytes, so character counts are doubled and byte counts halved by this
        /// UTF-16 width.
        /// </summary>
        private const int UnicodeEncodingCharSize = 2;

        private SecurityIdentity(string name, string sid)
        {
            Name = name;
            Sid = sid;
        }

        /// <summary>
        /// The account name, "DOMAIN\user" when resolved from a SID.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The SID in its string form, e.g. "S-1-5-32-544".
        /// </summary>
        public string Sid { get; private set; }

        public override string ToString()
        {
            return Name;
        }

        public static SecurityIdentity SecurityIdentityFromName(string name)
        {
            var policy = OpenPolicy();
            // The name is copied into a LocalAlloc buffer, which the finally block frees with
            // LocalFree.
            var names = new[] { ToLsaString(name) };
            // Both out buffers start at zero, so FreeLsaMemory skips any buffer the lookup did not
            // fill in.
            IntPtr referencedDomains = IntPtr.Zero, translatedSids = IntPtr.Zero;
            try
            {
                CheckStatus(NativeMethods.LsaLookupNames2(policy, 0, 1, names, out referencedDomains, out translatedSids));
                // One name was asked for, so the first returned entry holds its SID. That SID
                // pointer is read into a SecurityIdentifier to get its string form.
                var translated = (LsaTranslatedSid2)Marshal.PtrToStructure(translatedSids, typeof(LsaTranslatedSid2));
                return new SecurityIdentity(name, new SecurityIdentifier(translated.Sid).Value);
            }
            finally
            {
                NativeMethods.LocalFree(names[0].Buffer);
                FreeLsaMemory(referencedDomains, translatedSids);
                NativeMethods.LsaClose(policy);
            }
        }

        public static SecurityIdentity SecurityIdentityFromSid(string sid)
        {
            var identifier = new SecurityIdentifier(sid);
            // LsaLookupSids reads the SID in binary form. The bytes are written out and pinned so
            // the collector cannot move them while native code reads them.
            var binaryForm = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(binaryForm, 0);
            var pinned = GCHandle.Alloc(binaryForm, GCHandleType.Pinned);
            var policy = OpenPolicy();
            IntPtr referencedDomains = IntPtr.Zero, translatedNames = IntPtr.Zero;
            try
            {
                // The pinned address is passed as a one-element array, matching the count of 1.
                var status = NativeMethods.LsaLookupSids(policy, 1, new[] { pinned.AddrOfPinnedObject() }, out referencedDomains, out translatedNames);
                // A SID no account has any more keeps its string form as its name.
                if (status == StatusNoneMapped)
                {
                    return new SecurityIdentity(sid, sid);
                }

                CheckStatus(status);
                var translated = (LsaTranslatedName)Marshal.PtrToStructure(translatedNames, typeof(LsaTranslatedName));
                var name = ToString(translated.Name);
                // A negative index means the LSA reported no domain, and the bare name is kept.
                if (translated.DomainIndex >= 0)
                {
                    var domains = (LsaReferencedDomainList)Marshal.PtrToStructure(referencedDomains, typeof(LsaReferencedDomainList));
                    // Domains points to an array of trust entries, and the wanted one lies
                    // DomainIndex entries further on. For example, index 2 is read 2 ×
                    // SizeOf(LsaTrustInformation) bytes past the start.
                    var domain = (LsaTrustInformation)Marshal.PtrToStructure(
                        new IntPtr(domains.Domains.ToInt64() + translated.DomainIndex * Marshal.SizeOf(typeof(LsaTrustInformation))),
                        typeof(LsaTrustInformation));
                    var domainName = ToString(domain.Name);
                    if (!string.IsNullOrEmpty(domainName))
                    {
                        // For example, domain "SRV" and name "svc" give "SRV\svc".
                        name = domainName + "\\" + name;
                    }
                }

                return new SecurityIdentity(name, sid);
            }
            finally
            {
                pinned.Free();
                FreeLsaMemory(referencedDomains, translatedNames);
                NativeMethods.LsaClose(policy);
            }
        }

        private static IntPtr OpenPolicy()
        {
            // Every field of the attributes block is left zero except Length, which is set to the
            // struct's own size.
            var attributes = new LsaObjectAttributes { Length = (uint)Marshal.SizeOf(typeof(LsaObjectAttributes)) };
            IntPtr policy;
            // A null system name opens the local policy, and only name-lookup access is requested.
            CheckStatus(NativeMethods.LsaOpenPolicy(IntPtr.Zero, ref attributes, (int)AccessMask.PolicyLookupNames, out policy));
            return policy;
        }

        private static void CheckStatus(uint status)
        {
            if (status != 0)
            {
                // NTSTATUS codes are mapped to Win32 error codes so that Win32Exception can supply
                // a message.
                throw new Win32Exception(NativeMethods.LsaNtStatusToWinError(status));
            }
        }

        private static void FreeLsaMemory(params IntPtr[] buffers)
        {
            foreach (var buffer in buffers)
            {
                if (buffer != IntPtr.Zero)
                {
                    NativeMethods.LsaFreeMemory(buffer);
                }
            }
        }

        /// <summary>
        /// The caller frees the buffer with LocalFree.
        /// </summary>
        private static LsaUnicodeString ToLsaString(string value)
        {
            var bytes = value.Length * UnicodeEncodingCharSize;
            // The extra two bytes stay zero through ZeroInit and end the text with a null. For
            // example, "svc" gets an 8-byte buffer with Length 6 and MaximumLength 8.
            var buffer = NativeMethods.LocalAlloc(LocalAllocFlags.ZeroInit, new UIntPtr((uint)(bytes + UnicodeEncodingCharSize)));
            Marshal.Copy(value.ToCharArray(), 0, buffer, value.Length);
            return new LsaUnicodeString { Buffer = buffer, Length = (ushort)bytes, MaximumLength = (ushort)(bytes + UnicodeEncodingCharSize) };
        }

        private static string ToString(LsaUnicodeString value)
        {
            // The character count is the byte length halved, so 10 bytes give 5 characters; a null
            // buffer gives an empty string.
            return value.Buffer == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(value.Buffer, value.Length / UnicodeEncodingCharSize);
        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms721842%28v=vs.85%29.aspx
        private struct LsaTranslatedName
        {
            /// <summary>
            /// PtrToStructure relies on the field order and types following the native
            /// translated-name layout.
            /// </summary>
            public SidNameUse Use;
            public LsaUnicodeString Name;
            public int DomainIndex;
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll")]
            public static extern uint LsaOpenPolicy(IntPtr systemName, ref LsaObjectAttributes objectAttributes, int desiredAccess, out IntPtr policyHandle);

            [DllImport("advapi32.dll")]
            public static extern uint LsaLookupNames2(IntPtr policyHandle, uint flags, uint count, LsaUnicodeString[] names, out IntPtr referencedDomains, out IntPtr sids);

            [DllImport("advapi32.dll")]
            public static extern uint LsaLookupSids(IntPtr policyHandle, uint count, IntPtr[] sids, out IntPtr referencedDomains, out IntPtr names);

            [DllImport("advapi32.dll")]
            public static extern uint LsaFreeMemory(IntPtr buffer);

            [DllImport("advapi32.dll")]
            public static extern uint LsaClose(IntPtr policyHandle);

            [DllImport("advapi32.dll")]
            public static extern int LsaNtStatusToWinError(uint status);

            [DllImport("kernel32.dll")]
            public static extern IntPtr LocalAlloc(LocalAllocFlags flags, UIntPtr bytes);

            [DllImport("kernel32.dll")]
            public static extern IntPtr LocalFree(IntPtr memory);
        }
    }
}
