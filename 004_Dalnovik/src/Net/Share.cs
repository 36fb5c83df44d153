using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Dalnovik.Diagnostics;

namespace Dalnovik.Net
{
    /// <summary>
    /// Creates network shares (netapi32 NetShareAdd).
    /// </summary>
    public static class Share
    {
        /// <summary>
        /// Share permissions; the values are the access masks Windows gives the three share
        /// permission levels.
        /// </summary>
        public enum SharePermissions
        {
            Read = 0x001200A9,
            Change = 0x001301BF,
            FullControl = 0x001F01FF
        }

        private const int ShareInfoLevel502 = 502;
        private const uint STYPE_DISKTREE = 0;

        /// <summary>
        /// Shares a folder with the default share permissions.
        /// </summary>
        /// <param name="computerName">The computer to create the share on; null for the local computer.</param>
        /// <param name="folder">The local path of the folder on that computer.</param>
        /// <param name="shareName">The share name.</param>
        /// <param name="description">The share remark.</param>
        /// <param name="replaceExisting"><c>true</c> to delete a share of the same name and create it anew.</param>
        /// <returns>The result of the call; <see cref="NetError.DuplicateShare"/> when the name is taken and not replaced.</returns>
        public static NetError CreateShare(string computerName, string folder, string shareName, string description, bool replaceExisting)
        {
            return CreateShare(computerName, folder, shareName, description, replaceExisting, null);
        }

        /// <summary>
        /// Shares a folder with the given share permissions.
        /// </summary>
        /// <param name="computerName">The computer to create the share on; null for the local computer.</param>
        /// <param name="folder">The local path of the folder on that computer.</param>
        /// <param name="shareName">The share name.</param>
        /// <param name="description">The share remark.</param>
        /// <param name="replaceExisting"><c>true</c> to delete a share of the same name and create it anew.</param>
        /// <param name="permissions">The share permissions; null for the default ones.</param>
        /// <returns>The result of the call; <see cref="NetError.DuplicateShare"/> when the name is taken and not replaced.</returns>
        /// <exception cref="IdentityNotMappedException">An account of <paramref name="permissions"/> does not exist.</exception>
        public static NetError CreateShare(string computerName, string folder, string shareName, string description, bool replaceExisting, List<SharePermissionEntry> permissions)
        {
            Tracer.LogEntrance(computerName, folder, shareName, description, replaceExisting, permissions);
            var securityDescriptor = permissions == null ? null : CreateSecurityDescriptor(permissions);
            var handle = GCHandle.Alloc(securityDescriptor, GCHandleType.Pinned);
            try
            {
                var shareInfo = new NativeMethods.SHARE_INFO_502
                {
                    shi502_netname = shareName,
                    shi502_type = STYPE_DISKTREE,
                    shi502_remark = description,
                    shi502_max_uses = -1,
                    shi502_path = folder,
                    shi502_security_descriptor = securityDescriptor == null ? IntPtr.Zero : handle.AddrOfPinnedObject()
                };
                int parameterError;
                var result = (NetError)NativeMethods.NetShareAdd(computerName, ShareInfoLevel502, ref shareInfo, out parameterError);
                if (result == NetError.DuplicateShare && replaceExisting)
                {
                    Tracer.Log("The share '{0}' exists and is replaced.", shareName);
                    result = (NetError)NativeMethods.NetShareDel(computerName, shareName, 0);
                    if (result == NetError.Success)
                    {
                        result = (NetError)NativeMethods.NetShareAdd(computerName, ShareInfoLevel502, ref shareInfo, out parameterError);
                    }
                }
                return Tracer.LogExit(result);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Builds a self-relative security descriptor whose DACL holds the entries, denials first.
        /// An entry without a domain names an account as Windows looks it up ("Everyone").
        /// </summary>
        private static byte[] CreateSecurityDescriptor(ICollection<SharePermissionEntry> permissions)
        {
            var dacl = new DiscretionaryAcl(false, false, permissions.Count);
            foreach (var entry in permissions)
            {
                var account = String.IsNullOrEmpty(entry.DomainName) ? new NTAccount(entry.UserOrGroupName) : new NTAccount(entry.DomainName, entry.UserOrGroupName);
                var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                dacl.AddAccess(entry.AllowOrDeny ? AccessControlType.Allow : AccessControlType.Deny, sid, (int)entry.Permission, InheritanceFlags.None, PropagationFlags.None);
            }
            var descriptor = new CommonSecurityDescriptor(false, false, ControlFlags.DiscretionaryAclPresent, null, null, null, dacl);
            var binaryForm = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binaryForm, 0);
            return binaryForm;
        }

        private static class NativeMethods
        {
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct SHARE_INFO_502
            {
                public string shi502_netname;
                public uint shi502_type;
                public string shi502_remark;
                public int shi502_permissions;
                public int shi502_max_uses;
                public int shi502_current_uses;
                public string shi502_path;
                public string shi502_passwd;
                public int shi502_reserved;
                public IntPtr shi502_security_descriptor;
            }

            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int NetShareAdd(string serverName, int level, ref SHARE_INFO_502 buffer, out int parameterError);

            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int NetShareDel(string serverName, string netName, int reserved);
        }
    }
}
