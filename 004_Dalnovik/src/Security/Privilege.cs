using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Dalnovik.Diagnostics;

namespace Dalnovik.Security
{
    /// <summary>
    /// Class Privilege.
    /// </summary>
    public class Privilege
    {
        /// <summary>
        /// Class Win32.
        /// </summary>
        internal static class Win32
        {
            /// <summary>
            /// Numbering starts at 1 and follows the native enumeration in order. Inserting or
            /// reordering members shifts every value passed to the token functions.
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
            /// <summary>
            /// The array has a fixed 255 entries so PtrToStructure can marshal the variable-length
            /// native list. Only the first PrivilegeCount entries hold data.
            /// </summary>
            internal struct TOKEN_PRIVILEGES
            {
                public int PrivilegeCount;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
                public LUID_AND_ATTRIBUTES[] Privileges;
            }

            /// <summary>
            /// SetLastError lets Marshal.GetLastWin32Error report the failure of this call.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            internal static extern bool GetTokenInformation(
                IntPtr TokenHandle,
                TOKEN_INFORMATION_CLASS TokenInformationClass,
                IntPtr TokenInformation,
                uint TokenInformationLength,
                out uint ReturnLength);

            [DllImport("advapi32.dll", SetLastError = true)]
            internal static extern bool SetTokenInformation(
                IntPtr TokenHandle,
                TOKEN_INFORMATION_CLASS TokenInformationClass,
                IntPtr TokenInformation,
                uint TokenInformationLength);

            /// <summary>
            /// The 64-bit identifier is split into two 32-bit halves, low part first, matching the
            /// native field order.
            /// </summary>
            internal struct LUID
            {
                public Int32 LowPart;
                public Int32 HighPart;
            }

            /// <summary>
            /// The layout must stay LUID then attributes to match each native array entry.
            /// </summary>
            internal struct LUID_AND_ATTRIBUTES
            {
                public LUID Luid;
                public Int32 Attributes;
            }

            /// <summary>
            /// This is a single-entry form of TOKEN_PRIVILEGES, so one privilege can be passed by
            /// ref without array marshalling. The order count, LUID, attributes must not change.
            /// </summary>
            internal struct TOKEN_PRIVILEGE
            {
                public Int32 PrivilegeCount;
                public LUID Luid;
                public Int32 Attributes;
            }

            /// <summary>
            /// The LookupPrivilegeName function retrieves the name that corresponds to the
            /// privilege represented by a specific locally unique identifier (LUID).
            /// </summary>
            /// <param name="lpSystemName">Not supported; must be set to NULL.</param>
            /// <param name="luid">A pointer to the LUID structure specifying the LUID that
            /// represents the privilege of interest.</param>
            /// <param name="lpName">A pointer to a buffer that receives a string that is the
            /// name that corresponds to the LUID specified by the lpLuid parameter.</param>
            /// <param name="cbName">On input, specifies the length, in TCHARs, of the
            /// lpName buffer. On output, indicates the number of TCHARs copied to
            /// the <i>lpName</i> buffer if the function succeeds or the required
            /// size of the lpName buffer if the function fails.</param>
            /// <returns>Returns nonzero upon succeeded; otherwise returns 0.</returns>
            [DllImport("advapi32.dll")]
            public static extern int LookupPrivilegeName(
               string lpSystemName,
               ref LUID luid,
               StringBuilder lpName,
               ref Int32 cbName);

            /// <summary>
            /// Retrieves the locally unique identifier (LUID) used on a specified
            /// system to locally represent the specified privilege name.
            /// </summary>
            /// <param name="lpSystemName">A pointer to a null-terminated string
            /// that specifies the name of the system on which the privilege name is
            /// retrieved. If a null string is specified, the function attempts to
            /// find the privilege name on the local system.</param>
            /// <param name="lpName">A pointer to a null-terminated string that
            /// specifies the name of the privilege, as defined in the Winnt.h header
            /// file. For example, this parameter could specify the constant,
            /// SE_SECURITY_NAME, or its corresponding string, "SeSecurityPrivilege".</param>
            /// <param name="luid">A pointer to a variable that receives the
            /// LUID by which the privilege is known on the system specified by the
            /// <i>lpSystemName</i> parameter.</param>
            /// <returns>Rreturns nonzero upon succeeded; otherwise returns 0.</returns>
            [DllImport("advapi32.dll")]
            public static extern int LookupPrivilegeValue(
                [MarshalAs(UnmanagedType.LPStr)]string lpSystemName,
                [MarshalAs(UnmanagedType.LPStr)]string lpName,
                ref LUID luid);

            /// <summary>
            /// Frees the specified local memory object and invalidates its handle.
            /// </summary>
            /// <param name="hMem">Handle to the local memory object.
            /// This handle is returned by either the LocalAlloc
            /// or LocalReAlloc function. It is not safe to free memory
            /// allocated with GlobalAlloc.</param>
            /// <returns>
            /// If the function succeeds, the return value is NULL.
            /// If the function fails, the return value is equal to a handle
            /// to the local memory object.
            /// </returns>
            [DllImport("kernel32.dll")]
            internal static extern IntPtr LocalFree(IntPtr hMem);

            /// <summary>
            /// The AdjustTokenPrivileges function enables or disables privileges in the
            /// specified access token. Enabling or disabling privileges in an access token
            /// requires TOKEN_ADJUST_PRIVILEGES access.
            /// </summary>
            /// <param name="TokenHandle">A handle to the access token that contains the privileges
            /// to be modified. The handle must have TOKEN_ADJUST_PRIVILEGES access to the token.
            /// If the PreviousState parameter is not NULL, the handle must also have
            /// TOKEN_QUERY access.</param>
            /// <param name="DisableAllPrivileges">Specifies whether the function disables all
            /// of the token's privileges. If this value is TRUE, the function disables all
            /// privileges and ignores the NewState parameter. If it is FALSE, the function
            /// modifies privileges based on the information pointed to by the NewState parameter.</param>
            /// <param name="NewState">A pointer to a TOKEN_PRIVILEGES structure that specifies
            /// an array of privileges and their attributes. If the DisableAllPrivileges parameter
            /// is FALSE, the AdjustTokenPrivileges function enables, disables, or removes these
            /// privileges for the token.</param>
            /// <param name="BufferLength">Specifies the size, in bytes, of the buffer pointed to
            /// by the PreviousState parameter. This parameter can be zero if the PreviousState
            /// parameter is NULL.</param>
            /// <param name="PreviousState">A pointer to a buffer that the function fills with a
            /// TOKEN_PRIVILEGES structure that contains the previous state of any privileges that the
            /// function modifies. That is, if a privilege has been modified by this function,
            /// the privilege and its previous state are contained in the TOKEN_PRIVILEGES
            /// structure referenced by PreviousState. If the PrivilegeCount member of
            /// TOKEN_PRIVILEGES is zero, then no privileges have been changed by this function.
            /// This parameter can be NULL.</param>
            /// <param name="ReturnLength">A pointer to a variable that receives the required
            /// size, in bytes, of the buffer pointed to by the PreviousState parameter. This
            /// parameter can be NULL if PreviousState is NULL.</param>
            /// <returns>
            /// If the function succeeds, the return value is nonzero.
            /// To determine whether the function adjusted all of the specified privileges,
            /// use GetLastWin32Error().
            /// If the function fails, the return value is zero. To get extended error information,
            /// call GetLastWin32Error().
            /// </returns>
            [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
            internal static extern Int32 AdjustTokenPrivileges(
                IntPtr TokenHandle,
                bool DisableAllPrivileges,
                ref TOKEN_PRIVILEGE NewState,
                Int32 BufferLength,
                IntPtr PreviousState,
                IntPtr ReturnLength);
        }

        /// <summary>
        /// Retrieves the <c>Luid</c> from the privilege name.
        /// </summary>
        /// <param name="privilegeName">Name of the privilege.</param>
        /// <returns>A <see cref="Luid"/> structure.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">Is thrown when
        /// the lookup of the privilege value fails.</exception>
        public static Luid GetLuidFromName(string privilegeName)
        {
            Win32.LUID luid = new Win32.LUID();

            // A null system name looks the privilege up on the local system. Zero means the lookup
            // failed.
            int returnValue = Win32.LookupPrivilegeValue(null, privilegeName, ref luid);
            if (returnValue == 0)
            {
                throw new Win32Exception();
            }

            // The values are copied into the public Luid type so the Win32 struct stays internal.
            Luid result = new Luid();

            result.HighPart = luid.HighPart;
            result.LowPart = luid.LowPart;

            return result;
        }

        /// <summary>
        /// Gets the access token privileges.
        /// </summary>
        /// <returns>A list of access token privileges.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">Is thrown when
        /// the token information or a privilege name cannot be read.</exception>
        public static List<PrivilegeInformation> GetAllPrivileges()
        {
            Tracer.LogEntrance();
            List<PrivilegeInformation> privilegies = new List<PrivilegeInformation>();

            // The first call passes no buffer and zero length only to learn the required size. It
            // is expected to fail, and its return value is ignored.
            uint tokenLength = 0;
            Win32.GetTokenInformation(WindowsIdentity.GetCurrent(TokenAccessLevels.AllAccess).Token,
                Win32.TOKEN_INFORMATION_CLASS.TokenPrivileges, IntPtr.Zero, tokenLength, out tokenLength);

            if (Tracer.Enabled)
            {
                Tracer.Log("The token length is '{0}'", tokenLength.ToString());
            }

            IntPtr ptrTokenInformation = IntPtr.Zero;
            try
            {
                //
                // Allocate memory
                ptrTokenInformation = Marshal.AllocHGlobal(Math.Max((int)tokenLength, Marshal.SizeOf(typeof(Win32.TOKEN_PRIVILEGES))));

                //
                // Read token information
                if (Win32.GetTokenInformation(WindowsIdentity.GetCurrent().Token,
                    Win32.TOKEN_INFORMATION_CLASS.TokenPrivileges, ptrTokenInformation, tokenLength, out tokenLength))
                {
                    //
                    // Reallocate struct
                    Win32.TOKEN_PRIVILEGES tokenPrivileges =
                        (Win32.TOKEN_PRIVILEGES)Marshal.PtrToStructure(ptrTokenInformation, typeof(Win32.TOKEN_PRIVILEGES));

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Token information read, number of privileges are '{0}'", tokenPrivileges.PrivilegeCount.ToString());
                    }

                    PrivilegeInformation info = new PrivilegeInformation();
                    for (int index = 0; index < tokenPrivileges.PrivilegeCount; index++)
                    {
                        // The length is reset on every pass because LookupPrivilegeName overwrites
                        // it with the number of characters copied.
                        int bufferLength = 255;
                        StringBuilder sb = new StringBuilder(bufferLength);
                        // The LUID is resolved on the local system to a privilege name such as
                        // SeShutdownPrivilege.
                        int returnValue = Win32.LookupPrivilegeName(null, ref tokenPrivileges.Privileges[index].Luid, sb,
                            ref bufferLength);

                        if (returnValue == 0)
                        {
                            throw new Win32Exception();
                        }

                        info.Luid.HighPart = tokenPrivileges.Privileges[index].Luid.HighPart;
                        info.Luid.LowPart = tokenPrivileges.Privileges[index].Luid.LowPart;
                        info.Name = sb.ToString();
                        // The native attribute bits are cast directly, so PrivilegeState values
                        // must equal those bits.
                        info.State = (PrivilegeState)tokenPrivileges.Privileges[index].Attributes;

                        privilegies.Add(info);
                    }
                }
                else
                {
                    // The error is traced before Win32Exception reads the same last error for its
                    // message.
                    Tracer.Log("Failed to read the Token information, Win32 error code is '{0}'",
                        Marshal.GetLastWin32Error());
                    throw new Win32Exception();
                }
            }
            finally
            {
                //
                // Clear memory from the allocation
                if (ptrTokenInformation != IntPtr.Zero)
                {
                    // The buffer is freed on every path, including when a name lookup throws
                    // inside the loop.
                    Marshal.FreeHGlobal(ptrTokenInformation);
                }
            }
            Tracer.LogExit();
            return privilegies;
        }

        /// <summary>
        /// The function tries to adjust the privileges for the current Windows
        /// Identity.
        /// </summary>
        /// <param name="luid">A <see cref="Luid"/> structure.</param>
        /// <exception cref="System.ComponentModel.Win32Exception">Is thrown when
        /// the Win32 <c>AdjustTokenPrivileges</c> call fails.</exception>
        public static void EnablePrivilege(Luid luid)
        {

            // Passing null selects the current Windows identity.
            EnablePrivilege(luid, null);
        }

        /// <summary>
        /// The function tries to adjust the privileges for the current Windows
        /// Identity.
        /// </summary>
        /// <param name="luid">A <see cref="Luid"/> structure.</param>
        /// <param name="windowsIdentity">A specific <paramref name="windowsIdentity"/>
        /// to adjust, or <c>null</c> to adjust the <c>Current</c> windows
        /// identity.</param>
        /// <exception cref="System.ComponentModel.Win32Exception">Is thrown when
        /// the Win32 <c>AdjustTokenPrivileges</c> call fails.</exception>
        public static void EnablePrivilege(Luid luid, WindowsIdentity windowsIdentity)
        {
            Win32.TOKEN_PRIVILEGE tokenPrivileges = new Win32.TOKEN_PRIVILEGE();
            // The count must be 1 because the struct carries exactly one LUID and attribute pair.
            tokenPrivileges.PrivilegeCount = 1;
            // The attributes are always set to Enabled; this call never disables a privilege.
            tokenPrivileges.Attributes = (int)PrivilegeState.Enabled;
            tokenPrivileges.Luid.HighPart = luid.HighPart;
            tokenPrivileges.Luid.LowPart = luid.LowPart;

            // The current identity is opened with all access so its token has the right to adjust
            // privileges. A supplied identity's token must already carry that right.
            var impersonateId = windowsIdentity == null ? WindowsIdentity.GetCurrent(TokenAccessLevels.AllAccess).Token : windowsIdentity.Token;

            // No previous state is requested, so the buffer length is 0 and both pointers are
            // null. The old state cannot be restored from this call.
            int returnValue = Win32.AdjustTokenPrivileges(impersonateId, false, ref tokenPrivileges,
                0, IntPtr.Zero, IntPtr.Zero);

            // Zero means the call itself failed. A nonzero result can still leave the privilege
            // unassigned, which the last error reveals afterwards.
            if (returnValue == 0)
            {
                // The error code is read before tracing, since later calls may overwrite the last
                // error.
                int errorCode = Marshal.GetLastWin32Error();
                if (Tracer.Enabled)
                {
                    Tracer.Log("En error occurred when adjusting the token privilegies, error code is {0}", errorCode);
                }
                throw new Win32Exception(errorCode);
            }
            else if (Marshal.GetLastWin32Error() == 1300)
            {
                // ERROR_NOT_ALL_ASSIGNED: the token does not hold the privilege.
                throw new Win32Exception(1300);
            }
        }
    }
}
