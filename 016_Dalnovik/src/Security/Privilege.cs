using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.Security
{
    /// <summary>
    /// Reads and enables privileges on a Windows access token through advapi32.
    /// </summary>
    public class Privilege
    {
        // Retrieve the LUID for a privilege
        public static Luid GetLuidFromName(string privilegeName)
        {
            // First, declare a LUID struct.  This struct contains two unsigned integral members, HighPart
            // and LowPart.  LUIDs are guaranteed to be locally unique, rather than globally unique
            Win32.LUID luid = new Win32.LUID();

            // Now call the Win32 API LookupPrivilegeValue, passing in:
            // 1. lpSystemName[in]: the name of the system on which to look up privileges.  This name can
            // be a UNC name, an empty string, or a null value (which has the same effect as an
            // empty string).  A null value means the local system
            // 2. lpName[in]: the name of the privilege
            // 3. lpLuid[out]: the LUID retrieved by this API call
            int returnCode = Win32.LookupPrivilegeValue(null, privilegeName, ref luid);

            // If an error occurred, throw an exception
            if (returnCode == 0)
            {
                throw new Win32Exception();
            }

            // Otherwise, return the LUID that we retrieved
            Luid returnLuid = new Luid()
            {
                HighPart = luid.HighPart,
                LowPart = luid.LowPart
            };

            return returnLuid;
        }

        /// <summary>
        /// Returns every privilege on the current process token, together with its attribute flags.
        /// </summary>
        public static List<PrivilegeInformation> GetAllPrivileges()
        {
            Tracer.LogEntrance(new object[] {});

            // Create a new list instance for the privilages to return
            List<PrivilegeInformation> listPrivileges = new List<PrivilegeInformation>();
            // The first call passes no buffer, so it only reports the size it needs in
            // TokenInformationLength. Its return value is ignored on purpose.
            UInt32 TokenInformationLength = 0;
            Win32.GetTokenInformation(WindowsIdentity.GetCurrent(TokenAccessLevels.AllAccess).Token, Win32.TOKEN_INFORMATION_CLASS.TokenPrivileges, IntPtr.Zero, TokenInformationLength, out TokenInformationLength);

            if (Tracer.Enabled)
            {
                Tracer.Log("The token length is '{0}'", TokenInformationLength.ToString());
            }

            IntPtr ipPrivileges = IntPtr.Zero;

            try
            {
                // Freed in finally, including when one of the Win32Exceptions below is thrown
                // partway through the loop.
                ipPrivileges = Marshal.AllocHGlobal(Math.Max((int)TokenInformationLength, Marshal.SizeOf(typeof(Win32.TOKEN_PRIVILEGES))));
                bool success = Win32.GetTokenInformation(WindowsIdentity.GetCurrent().Token, Win32.TOKEN_INFORMATION_CLASS.TokenPrivileges, ipPrivileges, TokenInformationLength, out TokenInformationLength);

                if (success == true)
                {
                    Win32.TOKEN_PRIVILEGES tokenPrivileges = (Win32.TOKEN_PRIVILEGES)Marshal.PtrToStructure(ipPrivileges, typeof(Win32.TOKEN_PRIVILEGES));

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Token information read, number of privileges are '{0}'", tokenPrivileges.PrivilegeCount.ToString());
                    }

                    PrivilegeInformation privilegeInformation = new PrivilegeInformation();
                    // The count comes from the token. The managed structure holds 255 entries at
                    // most.
                    for (int i = 0; i < tokenPrivileges.PrivilegeCount; i++)
                    {
                        // Retrieve the privilege name
                        int cbName = 255;
                        System.Text.StringBuilder pccName = new System.Text.StringBuilder(cbName);
                        int ret = Win32.LookupPrivilegeName(null, ref tokenPrivileges.Privileges[i].Luid, pccName, ref cbName);
                        
                        // If an error occurred, throw an exception
                        if (ret == 0)
                        {
                            throw new Win32Exception();
                        }

                        privilegeInformation.Luid.HighPart = tokenPrivileges.Privileges[i].Luid.HighPart;
                        privilegeInformation.Luid.LowPart = tokenPrivileges.Privileges[i].Luid.LowPart;
                        privilegeInformation.Name = pccName.ToString();
                        // The raw attribute bits become a PrivilegeState unchanged, so a
                        // combination of flags gives a value that is not a named member.
                        privilegeInformation.State = (PrivilegeState)((uint)(tokenPrivileges.Privileges[i].Attributes));

                        listPrivileges.Add(privilegeInformation);
                    }
                }
                else
                {
                    Tracer.Log("Failed to read the Token information, Win32 error code is '{0}'", Marshal.GetLastWin32Error());
                    throw new Win32Exception();
                }
            }
            finally
            {
                if (ipPrivileges != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ipPrivileges);
                }
            }

            Tracer.LogExit(new object[] {});
            return listPrivileges;
        }



        /// <summary>
        /// Uses the current process token.
        /// </summary>
        public static void EnablePrivilege(Luid luid)
        {
            Privilege.EnablePrivilege(luid, null);
        }


        /// <summary>
        /// A nonzero return only means the call ran. If the token does not hold the privilege,
        /// AdjustTokenPrivileges still succeeds and sets the last error to ERROR_NOT_ALL_ASSIGNED,
        /// which is raised as a Win32Exception.
        /// </summary>
        public static void EnablePrivilege(Luid luid, WindowsIdentity windowsIdentity)
        {
            // First, we'll need to construct a Win32's TOKEN_PRIVILEGE structure using the information
            // provided
            Win32.TOKEN_PRIVILEGE tkp = new Win32.TOKEN_PRIVILEGE
            {
                PrivilegeCount = 1,
                Attributes = 2, // SE_PRIVILEGE_ENABLED
                Luid =
                {
                    HighPart = luid.HighPart,
                    LowPart = luid.LowPart
                }
            };

            // Call AdjustTokenPrivileges with the following arguments:
            // 1. The access token that we want to adjust
            // 2. Whether or not we want to disable all privileges in the token.  In this case, we want to
            // enable the specified privilege.
            // 3. The new TOKEN_PRIVILEGES structure to adjust privileges
            IntPtr token = windowsIdentity != null ? windowsIdentity.Token : WindowsIdentity.GetCurrent(TokenAccessLevels.AllAccess).Token;
            
            int returnCode = Win32.AdjustTokenPrivileges(token, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);

            // If an error code occurred, throw an exception
            if (returnCode == 0)
            {
                // Read at once, before anything else can overwrite the last error. This works only
                // because SetLastError is true on the import.
                int lastWin32Error = Marshal.GetLastWin32Error();

                if (Tracer.Enabled)
                {
                    Tracer.Log("En error occurred when adjusting the token privilegies, error code is {0}", lastWin32Error);
                }

                throw new Win32Exception(lastWin32Error);
            }
            else if (Marshal.GetLastWin32Error() == 1300)
            {
                // ERROR_NOT_ALL_ASSIGNED: the token does not hold the privilege.
                throw new Win32Exception(1300);
            }
        }


        #region Internal Win32 Structures and Constants

        internal static class Win32
        {
            // We'll need to import the AdjustTokenPrivileges API from the advapi32.dll
            
            [DllImport("Advapi32.dll", ExactSpelling = true, SetLastError = true)]
            internal static extern int AdjustTokenPrivileges(
                IntPtr TokenHandle,
                bool DisableAllPrivileges,
                ref TOKEN_PRIVILEGE NewState,
                int BufferLength,
                IntPtr PreviousState,
                IntPtr ReturnLength);

            [DllImport("kernel32.dll")]
            internal static extern IntPtr LocalFree(IntPtr hMem);

            /// <summary>
            /// Returns false on failure. SetLastError lets Marshal.GetLastWin32Error and
            /// Win32Exception report the cause.
            /// </summary>
            [DllImport("Advapi32.dll", SetLastError = true)]
            internal static extern bool GetTokenInformation(
                IntPtr TokenHandle,
                TOKEN_INFORMATION_CLASS TokenInformationClass,
                IntPtr TokenInformation,
                uint TokenInformationLength,
                out uint ReturnLength);

            [DllImport("Advapi32.dll", SetLastError = true)]
            internal static extern bool SetTokenInformation(
                IntPtr TokenHandle,
                TOKEN_INFORMATION_CLASS TokenInformationClass,
                IntPtr TokenInformation,
                uint TokenInformationLength);

            [DllImport("Advapi32.dll")]
            public static extern int LookupPrivilegeName(string lpSystemName, ref LUID luid, System.Text.StringBuilder lpName, ref int cbName);

            [DllImport("Advapi32.dll")]
            public static extern int LookupPrivilegeValue([MarshalAs(UnmanagedType.LPStr)] string lpSystemName,
                [MarshalAs(UnmanagedType.LPStr)] string lpName, ref LUID luid);

            // The LUID structure.  As mentioned earlier, a LUID is guaranteed to be locally unique
            internal struct LUID
            {
                /// <summary>
                /// The field order must stay LowPart then HighPart to match the native layout.
                /// </summary>
                public Int32 LowPart;
                public Int32 HighPart;
            }

            // The LUID_AND_ATTRIBUTES structure.
            internal struct LUID_AND_ATTRIBUTES
            {
                public LUID Luid;
                public Int32 Attributes;
            }

            /// <summary>
            /// The values must match the native enumeration, which starts at 1. TokenPrivileges is
            /// 3.
            /// </summary>
            internal enum TOKEN_INFORMATION_CLASS
            {
                TokenUser = 1,
                TokenGroups,
                TokenPrivileges,
                TokenOwner,
                TokenPrimaryGroup,
                TokenDefaultDacl,
                TokenSource,
                TokenType,
                TokenImpersonationLevel,
                TokenStatistics,
                TokenRestrictedSids,
                TokenSessionId,
                TokenGroupsAndPrivileges,
                TokenSessionReference,
                TokenSandBoxInert,
                TokenAuditPolicy,
                TokenOrigin,
                TokenElevationType,
            }

            // The TOKEN_PRIVILEGES structure.  The number of elements in TOKEN_PRIVILEGES is variable, so we only
            // represent one LUID_AND_ATTRIBUTES structure here
            internal struct TOKEN_PRIVILEGE
            {
                public Int32 PrivilegeCount;
                public LUID Luid;
                public Int32 Attributes;
            }
            
            internal struct TOKEN_PRIVILEGES
            {
                public Int32 PrivilegeCount;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
                public LUID_AND_ATTRIBUTES[] Privileges;
            }
        }
        #endregion
    }
}
