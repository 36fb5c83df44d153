/*
 * Wraps advapi32 and kernel32 calls for Windows account work: checking or performing a password
 * logon, mapping between account names, string SIDs and binary SIDs, and applying the DACL of an
 * SDDL string to a path. The class holds no fields beyond constants, and its methods chain only
 * internally, as when GetAccountNameFromSid(WellKnownSids) first resolves the enum through
 * GetWellKnowSid. The name lookups use a two-call pattern: the first call asks the API for buffer
 * sizes, and the second call fills buffers of those sizes. Failures surface as Win32Exception
 * built from the thread's last Win32 error, which the imports preserve through SetLastError.
 * GetUserLogonState instead maps error codes it recognizes to UserLogonState values.
 */
using System;
using System.Text;
using Dalnovik.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;

#pragma warning disable 1591
namespace Dalnovik.Security
{
    public static class Authorization
    {
        #region Win32 stuff

        /// <summary>
        /// Groups the LogonUser and LookupAccountName imports. Both set SetLastError, so
        /// Marshal.GetLastWin32Error can read the failure code after a false return.
        /// </summary>
        private class Win32
        {
            /// <summary>
            /// Returns true on success and writes the new token handle into phToken. The callers in
            /// this class always pass logon provider 0 and logon type 2 or 3.
            /// </summary>
            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool LogonUser(
                // username of account to log on
                string pszUsername,

                // domain of account to log on
                string pszDomain,

                // password for user account
                string pszPassword,

                // logon type (interactive, batch, service, etc.)
                Int32 dwLogonType,

                // logon provider (Windows NT 3.5, NT 4.0, or Windows 2000)
                Int32 dwLogonProvider,

                // receives token on return
                ref IntPtr phToken
            );

            /// <summary>
            /// Maps an account name to a binary SID written to psid and its domain written to
            /// domainName. cbsid and cbdomainLength are in/out sizes, and pUse receives the account
            /// type.
            /// </summary>
            [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern Boolean LookupAccountName(
                string lpSystemName,
                string lpAccountName,
                IntPtr psid,
                ref Int32 cbsid,
                StringBuilder domainName,
                ref Int32 cbdomainLength,
                out Int32 pUse);
        }


        private struct SECURITY_DESCRIPTOR
        {
            public byte Revision;
            public byte Sbz1;
            public ushort Control;
            public uint Owner;
            public uint Group;
            public uint Sacl;
            public uint Dacl;
            public byte[] data;
        }

        #endregion

        /// <summary>
        /// Releases the token handles that the credential checks obtain from LogonUser.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The Win32 error code that the size-query call of LookupAccountSid is expected to leave.
        /// The GetAccountNameFromSid overloads throw on any other code.
        /// </summary>
        private const int bufferToSmallError = 122;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLengthSid(IntPtr pSid);

        /// <summary>
        /// The API allocates the binary SID itself and returns its address in pSid, where
        /// GetLengthSid can then read its byte count.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSidToSid(string stringSid, ref IntPtr pSid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertSidToStringSid(IntPtr psid, out IntPtr pStringSid);

        /// <summary>
        /// Overload for a SID in unmanaged memory, as produced by ConvertStringSidToSid. The next
        /// overload takes the SID bytes from a managed array.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupAccountSid(
            [In] string lpSystemName,
            IntPtr sid,
            [Out] StringBuilder name,
            ref Int32 cbName,
            [Out] StringBuilder referencedDomainName,
            ref Int32 cbReferencedDomainName,
            out Int32 peUse);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupAccountSid(
            [In] string lpSystemName,
            Byte[] sid,
            [Out] StringBuilder name,
            ref Int32 cbName,
            [Out] StringBuilder referencedDomainName,
            ref Int32 cbReferencedDomainName,
            out Int32 peUse);

        /// <summary>
        /// Returns nonzero on success, writing a pointer to the parsed security descriptor into sd
        /// and its byte length into size.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int32 ConvertStringSecurityDescriptorToSecurityDescriptor(string securityDesc, Int32 sdRevision, ref IntPtr sd, out Int64 size);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int32 SetFileSecurity(string fileName, Int32 securityInfo, IntPtr sd);

        /// <summary>
        /// Tells SetFileSecurity to write only the DACL of the descriptor, so any owner, group or
        /// SACL parts of an SDDL string are not applied.
        /// </summary>
        private const Int32 DACL_SECURITY_INFORMATION = 0x00000004;
        private const Int32 SDDL_REVISION_1 = 1;
        /// <summary>
        /// Byte-array overload. Its out String lets the marshaler build the managed string, unlike
        /// the IntPtr overload, whose result GetUserSidStringFromAccountName copies itself.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int32 ConvertSidToStringSid(
            Byte[] pSid,
            out String sidString);

        /// <summary>
        /// Gets account name from sid
        /// </summary>
        /// <param name="wellKnownSid">
        /// Well known SID
        /// </param>
        /// <returns>Account name</returns>
        public static string GetAccountNameFromSid(WellKnownSids wellKnownSid)
        {
            // Trace: WellKnownSids.Administrators gives "S-1-5-32-544", which is then resolved to
            // an account name on the local system because lpSystemName is null.
            var sid = GetWellKnowSid(wellKnownSid);
            return GetAccountNameFromSid(sid);
        }

        /// <summary>
        /// Gets Sid for WellKnownSids 
        /// </summary>
        /// <param name="wellKnownSid">WellKnownSids</param>
        /// <returns>Sid as string</returns>
        public static string GetWellKnowSid(WellKnownSids wellKnownSid)
        {
            // Stays empty for any value that no case matches. Passing that on to
            // GetAccountNameFromSid(string) then raises ArgumentNullException.
            var sid = "";
            switch (wellKnownSid)
            {
                case WellKnownSids.Everyone:
                    sid = "S-1-1-0";
                    break;
                case WellKnownSids.NetworkUsers:
                    sid = "S-1-5-2";
                    break;
                case WellKnownSids.Interactive:
                    sid = "S-1-5-4";
                    break;
                case WellKnownSids.Anonymous:
                    sid = "S-1-5-7";
                    break;
                case WellKnownSids.AuthenticatedUsers:
                    sid = "S-1-5-11";
                    break;
                case WellKnownSids.LocalSystem:
                    sid = "S-1-5-18";
                    break;
                case WellKnownSids.LocalService:
                    sid = "S-1-5-19";
                    break;
                case WellKnownSids.NetworkService:
                    sid = "S-1-5-20";
                    break;
                case WellKnownSids.Administrators:
                    sid = "S-1-5-32-544";
                    break;
                case WellKnownSids.Users:
                    sid = "S-1-5-32-545";
                    break;
                case WellKnownSids.Guests:
                    sid = "S-1-5-32-546";
                    break;
                case WellKnownSids.PowerUsers:
                    sid = "S-1-5-32-547";
                    break;
                case WellKnownSids.AccountOperators:
                    sid = "S-1-5-32-548";
                    break;
                case WellKnownSids.ServerOperators:
                    sid = "S-1-5-32-549";
                    break;
                case WellKnownSids.PrintOperators:
                    sid = "S-1-5-32-550";
                    break;
                case WellKnownSids.BackupOperators:
                    sid = "S-1-5-32-551";
                    break;
                case WellKnownSids.Replicators:
                    sid = "S-1-5-32-552";
                    break;
            }

            return sid;
        }

        /// <summary>
        /// Check to see if user credentials is authentic
        /// </summary>
        /// <param name="domainName">Domain to authenticate user</param>
        /// <param name="userName">User to authenticate</param>
        /// <param name="password">Userpassword to authenticate</param>
        /// <returns>True if authenticate otherwise False</returns>
        public static bool CheckUserCredentials(string domainName, string userName, string password)
        {
            // Only a masked placeholder for the password reaches the trace.
            Tracer.LogEntrance(domainName, userName, "***");
            var token = IntPtr.Zero;

            // Uses logon type 3, unlike LogonUser below, which uses 2. Only the success flag is
            // kept, and the token is closed at once rather than returned.
            var returnValue = Win32.LogonUser(userName, domainName, password, 3, 0, ref token);

            CloseHandle(token);
            Tracer.LogExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// LogOnUser
        /// </summary>
        /// <param name="domainName">DOmain</param>
        /// <param name="userName">User</param>
        /// <param name="password">Password</param>
        /// <returns>token</returns>
        public static IntPtr LogonUser(string domainName, string userName, string password)
        {
            Tracer.LogEntrance();

            var token = IntPtr.Zero;

            // A null domain is replaced by the local machine name before the logon call.
            if (domainName == null)
                domainName = Environment.MachineName;

            if (Tracer.Enabled)
                Tracer.Log("Logging on user '{0}' from domain '{1}'.", userName, domainName);

            var wasLoginSuccessfull = Win32.LogonUser(userName, domainName, password, 2, 0, ref token);

            // On failure, the last Win32 error is read at once, before any tracer call runs, and
            // thrown as Win32Exception.
            if (!wasLoginSuccessfull)
            {
                var errorCode = Marshal.GetLastWin32Error();

                if (Tracer.Enabled)
                    Tracer.Log("An error occurred when logging on the user, error code is '{0}'.", errorCode);

                throw new Win32Exception(errorCode);
            }

            if (Tracer.Enabled)
                Tracer.Log("User successfully logged on, token value is '{0}'.", token);

            Tracer.LogExit();

            // The caller owns the returned token handle, because this method does not close it.
            return token;
        }

        /// <summary>
        /// Gets the Sid string from account name
        /// </summary>
        /// <param name="userName">
        /// The username.
        /// </param>
        /// <returns>
        /// The sid as string
        /// </returns>
        public static string GetUserSidStringFromAccountName(string userName)
        {
            var sidLength = 0;
            var domainNameLength = 0;
            int use;

            // The first call only sizes the buffers. With a null SID pointer and zero lengths it
            // fails, writing the needed SID byte count and domain character count.
            Win32.LookupAccountName(null, userName, IntPtr.Zero, ref sidLength, null, ref domainNameLength, out use);
            var domainName = new StringBuilder(domainNameLength);

            // The SID buffer is unmanaged memory sized from the first call. The finally block
            // frees it on every path, including when either later call throws.
            var sid = Marshal.AllocHGlobal(sidLength);

            try
            {
                if (!Win32.LookupAccountName(null, userName, sid, ref sidLength, domainName, ref domainNameLength, out use))
                    throw new Win32Exception();

                IntPtr sidString;
                if (!ConvertSidToStringSid(sid, out sidString))
                    throw new Win32Exception();

                // The string is copied into managed memory before the API-allocated pointer is
                // released.
                var retValue = Marshal.PtrToStringAuto(sidString);
                Marshal.FreeHGlobal(sidString);
                return retValue;
            }
            finally
            {
                Marshal.FreeHGlobal(sid);
            }
        }

        /// <summary>
        /// Gets the account name from sid.
        /// </summary>
        /// <param name="sid">The sid.</param>
        /// <returns>Returns the account name</returns>
        public static string GetAccountNameFromSid(string sid)
        {
            // Both null and empty strings are rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(sid))
            {
                throw new ArgumentNullException("sid", "sid cannot be null or empty");
            }

            var retVal = "";
            var s = IntPtr.Zero;

            // If the text is not a valid SID string, conversion fails and the method returns the
            // empty retVal without raising.
            var bConverted = ConvertStringSidToSid(sid, ref s);

            if (bConverted)
            {
                int userLength = 0;
                int domainNameLength = 0;
                int eUse;

                // Size query: with null buffers and zero lengths the call is expected to fail,
                // filling userLength and domainNameLength with the required character counts.
                LookupAccountSid(null, s, null, ref userLength, null, ref domainNameLength, out eUse);

                int lastError = Marshal.GetLastWin32Error();

                // Error 122 is the expected outcome of the size query, so any other code is
                // thrown.
                if (lastError != bufferToSmallError)
                {
                    throw new Win32Exception(lastError);
                }

                // The buffers get the capacities reported by the size query, and the second call
                // fills them.
                var user = new StringBuilder(userLength);
                var domainName = new StringBuilder(domainNameLength);

                bConverted = LookupAccountSid(null, s, user, ref userLength,
                                              domainName, ref domainNameLength, out eUse);

                if (!bConverted)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Only the account name is returned; the domain is read but dropped, so the result
                // is not domain-qualified.
                retVal = user.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Gets the account name from sid.
        /// </summary>
        /// <param name="zid">account sid.</param>
        /// <returns>Returns the account name</returns>
        public static string GetAccountNameFromSid(byte[] zid)
        {
            // Uses the same two-call lookup as the string overload, but takes the SID bytes
            // directly. There is no conversion step and no empty result, and every failure throws.
            if (zid == null)
            {
                throw new ArgumentNullException("zid", "zid cannot be null");
            }

            int userLength = 0;
            int domainNameLength = 0;
            int eUse;

            LookupAccountSid(null, zid, null, ref userLength, null, ref domainNameLength, out eUse);

            int lastError = Marshal.GetLastWin32Error();

            if (lastError != bufferToSmallError)
            {
                throw new Win32Exception(lastError);
            }

            var user = new StringBuilder(userLength);
            var domainName = new StringBuilder(domainNameLength);

            var bConverted = LookupAccountSid(null, zid, user, ref userLength,
                                          domainName, ref domainNameLength, out eUse);

            if (!bConverted)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var retVal = user.ToString();
            return retVal;
        }

        /// <summary>
        /// Sets the security information on a directory using SDDL and LPCTSTR
        /// </summary>
        /// <param name="directory">Directory to set security information on</param>
        /// <param name="sddl">SSDL syntax of the security information that should be on the directory</param>
        public static void SetSecurityWithSDDL(string directory, string sddl)
        {
            Tracer.LogEntrance(directory, sddl);

            var pSecDescrp = IntPtr.Zero;
            Int64 size;

            // Parses the SDDL into a security descriptor in unmanaged memory. A zero return means
            // the string did not parse.
            var returnValue = ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, ref pSecDescrp, out size);

            if (returnValue > 0)
            {
                // Reached only after a successful parse. The descriptor's DACL is written to the
                // path, and a zero return throws with the last error.
                returnValue = SetFileSecurity(directory, DACL_SECURITY_INFORMATION, pSecDescrp);
                if (returnValue == 0)
                {
                    var error = new Win32Exception(Marshal.GetLastWin32Error());
                    Tracer.LogExit(error);
                    throw error;
                }
            }
            else
            {
                // Parse failure: as in the branch above, the exit is traced with the exception
                // before it is thrown.
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                Tracer.LogExit(error);
                throw error;
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Converts the SID byte array to a string.
        /// </summary>
        /// <param name="sid">The sid.</param>
        /// <returns>Returns the sid as string</returns>
        public static string ConvertSidToString(byte[] sid)
        {
            // Uses the byte-array import, so the SID bytes pass straight through and the text
            // comes back as a managed string.
            String retValue;
            ConvertSidToStringSid(sid, out retValue);
            return retValue;
        }

        /// <summary>
        /// Converts the SID string to a byte array.
        /// </summary>
        /// <returns>Returns the sid as byte array</returns>
        public static byte[] ConvertStringSidToSid(string stringSid)
        {
            IntPtr pSid = IntPtr.Zero;
            // The API allocates the binary SID; a failed parse throws with the last Win32 error.
            bool ok = ConvertStringSidToSid(stringSid, ref pSid);
            if (!ok)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // GetLengthSid gives the byte count to copy. For example, "S-1-5-32-544" has two
            // subauthorities, so its length is 8 + 2 × 4 = 16 bytes.
            int sidLength = (int)GetLengthSid(pSid);
            byte[] data = new byte[sidLength];
            Marshal.Copy(pSid, data, 0, sidLength);
            Marshal.FreeHGlobal(pSid);
            return data;
        }

        /// <summary>
        /// Check to see if user have privilege to logon and wether password and username is correct
        /// </summary>
        /// <param name="domainName">Domain to use</param>
        /// <param name="userName">User name to use</param>
        /// <param name="password">Password to use</param>
        /// <returns>A UserLogonState containing if user is successfull and if not why it was unsuccessfull</returns>
        public static UserLogonState GetUserLogonState(string domainName, string userName, string password)
        {
            Tracer.LogEntrance(domainName, userName, "***");

            var token = IntPtr.Zero;
            // Defaults to Success, which is returned only when LogonUser succeeds. The token is
            // then closed at once, because only the outcome is needed.
            UserLogonState returnValue = UserLogonState.Success;

            if (Win32.LogonUser(userName, domainName, password, 3, 0, ref token))
            {
                CloseHandle(token);
                Tracer.LogExit(returnValue);
                return returnValue;
            }

            // The code is read right after LogonUser fails, so it reflects that call and not the
            // tracer.
            int errorCode = Marshal.GetLastWin32Error();
            Tracer.Log("LogonUser API returned '{0}'", errorCode);
            // The error code is cast directly to UserLogonState, so each member's value must equal
            // the Win32 error it stands for. Codes without a matching member are thrown as
            // Win32Exception.
            if (Enum.IsDefined(typeof(UserLogonState), errorCode))
            {
                returnValue = (UserLogonState) errorCode;
            }
            else
            {
                var exception = new Win32Exception(errorCode);
                Tracer.LogExit(exception);
                throw exception;
            }

            Tracer.LogExit(returnValue);

            return returnValue;
        }
    }
}
#pragma warning restore 1591
