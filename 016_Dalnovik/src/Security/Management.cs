/*
 * Wraps Windows security calls. It checks whether the current process has Administrators group
 * privileges through shell32, creates a local group on a given computer through netapi32, and
 * resolves the account name of the domain admins group for the current user's domain. The nested
 * Win32 class holds the netapi32 declaration and the struct that is marshalled to it.
 */
using System.ComponentModel;
using System.DirectoryServices;
using System.Security.Principal;
using System.Management;
using System.Runtime.InteropServices;

using Win32Exception = System.ComponentModel.Win32Exception;

using Dalnovik.Framework.Extensions;
using Diag = Dalnovik.Diagnostics;
using Dalnovik.ActiveDirectory;

namespace Dalnovik.Security
{
	public static class Management
	{
        /// <summary>
        /// The IsUserAnAdmin function is exported by Shell32.dll version 5.0 and later. It indicates whether the current process is running with Administrators group privileges.
        /// </summary>
        /// <returns>TRUE if process has Administrators group privileges associated with its access token, otherwise false. </returns>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool IsUserAnAdmin();

        private static class Win32
        {
            [DllImport("netapi32.dll")]
            public static extern int NetLocalGroupAdd(
                [MarshalAs(UnmanagedType.LPWStr)] string servername,
                int level,
                ref LOCALGROUP_INFO_1 buf,
                ref int parm_err);

            /// <summary>
            /// The sequential Unicode layout with LPWStr fields, name first and then comment, is
            /// the level 1 buffer shape the call expects, so the field order must not change.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            public struct LOCALGROUP_INFO_1
            {
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lgrpi1_name;

                [MarshalAs(UnmanagedType.LPWStr)]
                public string lgrpi1_comment;
            }
        }

        public static bool CreateGroup(string computer, string groupName, string groupComment)
        {
            Diag.Tracer.LogEntrance(computer, groupName, groupComment);

            bool createdNew = true;
            // Passed by ref as parm_err; the native call may write into it on failure, but the
            // code never reads it afterwards.
            int iSizeOfStrcut = 0;
            Win32.LOCALGROUP_INFO_1 groupInfo = new Win32.LOCALGROUP_INFO_1() { lgrpi1_name = groupName, lgrpi1_comment = groupComment };
            // Level 1 tells the native call that the buffer is a LOCALGROUP_INFO_1; a return value
            // of 0 means success.
            int flag = Win32.NetLocalGroupAdd(computer, 1, ref groupInfo, ref iSizeOfStrcut);

            // Return code 1379 is not treated as an error: the method returns false instead of
            // true. Any other non-zero code becomes a Win32Exception carrying that code, which is
            // logged and then thrown.
            if (flag == 1379)
            {
                createdNew = false;
            }
            else if (flag != 0)
            {
                Win32Exception ex = new Win32Exception(flag);
                Diag.Tracer.LogExit(ex);
                throw ex;
            }

            Diag.Tracer.LogExit(createdNew);
            return createdNew;
        }

        public static string GetDomainAdminGroup()
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            // Combines the well-known domain admins type with the domain part of the current
            // user's SID, so the result depends on which domain the running account belongs to.
            var domainAdminSID = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, id.User.AccountDomainSid);
            // Translating to NTAccount turns the SID into a readable account name, which Value
            // returns.
            var domainAdminNTAccount = (NTAccount)domainAdminSID.Translate(typeof(NTAccount));
            return domainAdminNTAccount.Value;
        }
	}
}
