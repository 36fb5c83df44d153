using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Dalnovik.Diagnostics;

namespace Dalnovik.Security
{
    public static class Management
    {
        private static class Win32
        {
            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            public static extern bool IsUserAnAdmin();

            [DllImport("Netapi32.dll")]
            public static extern int NetLocalGroupGetInfo([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                                          [MarshalAs(UnmanagedType.LPWStr)] string groupname, int level,
                                                          out IntPtr bufptr);

            [DllImport("Netapi32.dll")]
            public static extern int NetLocalGroupAdd([MarshalAs(UnmanagedType.LPWStr)] string servername, int level,
                                                      ref LOCALGROUP_INFO_1 buf, ref int parm_err);

            /// <summary>
            /// These codes are treated as expected outcomes, not failures: group not found in two
            /// forms, and group already exists.
            /// </summary>
            public const int NERR_GroupNotFound = 2220;
            public const int ERROR_NO_SUCH_ALIAS = 1376;
            public const int ERROR_ALIAS_EXISTS = 1379;

            /// <summary>
            /// The layout must stay name then comment, as Unicode string pointers, because it is
            /// passed as information level 1.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct LOCALGROUP_INFO_1
            {
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lgrpi1_name;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lgrpi1_comment;
            }
        }

        /// <summary>
        /// Create a local group with the specified name and comment on a computer.
        /// </summary>
        /// <param name="computer">The computer to run the method on.</param>
        /// <param name="groupName">The name of the new local group.</param>
        /// <param name="groupComment">A comment to store on the group.</param>
        /// <returns>True if the group is created without error, false if there is already a group with the specified name.</returns>
        public static bool CreateGroup(string computer, string groupName, string groupComment)
        {
            Tracer.LogEntrance(computer, groupName, groupComment);
            bool created = true;
            // NetLocalGroupAdd reports the index of an invalid member here; the value is not used.
            int parm_err = 0;

            Win32.LOCALGROUP_INFO_1 buf = new Win32.LOCALGROUP_INFO_1();
            buf.lgrpi1_name = groupName;
            buf.lgrpi1_comment = groupComment;

            // A null computer name targets the local machine.
            int err = Win32.NetLocalGroupAdd(computer, 1, ref buf, ref parm_err);

            // An existing group yields false instead of an exception. Any other nonzero code is
            // traced and thrown as Win32Exception.
            if (err == Win32.ERROR_ALIAS_EXISTS)
            {
                created = false;
            }
            else if (err != 0)
            {
                Win32Exception e = new Win32Exception(err);
                Tracer.LogExit(e);
                throw e;
            }

            Tracer.LogExit(created);
            return created;
        }

        /// <summary>
        /// Gets the domain parth of the current user joind domain name.<br/>
        /// Example: DOMAIN\Domain Admins.
        /// </summary>
        /// <returns>Domain parth of the current user joind domain name.</returns>
        public static string GetDomainAdminGroup()
        {
            WindowsIdentity self = WindowsIdentity.GetCurrent();
            // The Domain Admins SID is built from the account domain of the current user's own
            // SID.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, self.User.AccountDomainSid);
            // Translate throws IdentityNotMappedException when the SID has no account name.
            NTAccount nt = (NTAccount)sid.Translate(typeof(NTAccount));
            return nt.Value;
        }

        /// <summary>
        /// Determines whether a local group with the specified name exist on the computer.
        /// </summary>
        /// <param name="groupName">The name of the local group to test.</param>
        /// <param name="computerName">The computer to run the method on.</param>
        /// <returns>True if <paramref name="groupName"/> exist on the <paramref name="computerName"/>.</returns>
        public static bool GroupExists(string groupName, string computerName)
        {
            Tracer.LogEntrance(groupName, computerName);
            IntPtr bufptr = new IntPtr();
            int level = 1;

            // Level 1 asks for the group name and comment. Only the return code is used here.
            int err = Win32.NetLocalGroupGetInfo(computerName, groupName, level, out bufptr);
            // Both not-found codes mean the group is absent and give false. Any other nonzero code
            // throws.
            if (err != 0 && err != Win32.NERR_GroupNotFound && err != Win32.ERROR_NO_SUCH_ALIAS)
            {
                Win32Exception e = new Win32Exception(err);
                Tracer.LogExit(e);
                throw e;
            }
            bool result = (err == 0);
            return Tracer.LogExit(result);
        }

        /// <summary>
        /// The function verifies that the current user is a member of the
        /// administrators local group and the process is running with elevated
        /// privileges.
        /// 
        /// If the application is running as a domain administrator where the
        /// administrators local group consists of a user domain admin account
        /// the normal check should return false.
        /// 
        /// See: http://msdn.microsoft.com/en-us/library/bb756960.aspx
        /// </summary>
        /// <returns><c>true</c> if current user has admin rights.</returns>
        public static bool IsUserAnAdmin()
        {
            // This passes straight through to the shell32 function of the same name.
            return Win32.IsUserAnAdmin();
        }

    }
}
