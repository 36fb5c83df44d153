using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using System.Security;
using System.Text;
using Dalnovik.Diagnostics;

namespace Dalnovik.Security
{
  /// <summary>
  ///	Specialized class containing methods for performing various authorization/authentication tasks.
  /// </summary>
  public static class Authorization
  {
    /// <summary>
    /// Win32 error 122 is ERROR_INSUFFICIENT_BUFFER, the expected result of a size-probing lookup
    /// call.
    /// </summary>
    private const int bufferToSmallError = 122;
    /// <summary>
    /// Only the DACL of the descriptor is applied. Owner, group and SACL on the target stay as they
    /// are.
    /// </summary>
    private const int DACL_SECURITY_INFORMATION = 4;
    private const int SDDL_REVISION_1 = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_DESCRIPTOR
    {
      public byte Revision;
      public byte Sbz1;
      public ushort Control;
      public uint Owner;
      public uint Group;
      public uint Sacl;
      public uint Dacl;

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0)]
      public byte[] data;
    }

    #region DllImports
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLengthSid(IntPtr pSid);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSidToSid(string stringSid, ref IntPtr pSid);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertSidToStringSid(IntPtr psid, out IntPtr pStringSid);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupAccountSid(
        string lpSystemName, IntPtr sid,
        [Out] StringBuilder name, ref int cbName,
        [Out] StringBuilder referencedDomainName, ref int cbReferencedDomainName,
        out int peUse);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupAccountSid(
        string lpSystemName, byte[] sid,
        [Out] StringBuilder name, ref int cbName,
        [Out] StringBuilder referencedDomainName, ref int cbReferencedDomainName,
        out int peUse);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int ConvertStringSecurityDescriptorToSecurityDescriptor(
        string securityDesc,
        int sdRevision,
        ref IntPtr sd,
        out long size);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SetFileSecurity(
        string fileName,
        int securityInfo,
        IntPtr sd);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int ConvertSidToStringSid(byte[] pSid, out string sidString);

    #endregion

    #region Well Known SIDs Members.

    /// <summary>
    /// Gets the string account name of a well known SID.
    /// </summary>
    /// <param name="wellKnownSid">The WellKnownSids enum from where to get the account name from</param>
    /// <returns>System.String</returns>
    public static string GetAccountNameFromSid(WellKnownSids wellKnownSid)
    {
      // A value with no mapping yields an empty string, and the string overload then throws
      // ArgumentNullException.
      string id = GetWellKnowSid(wellKnownSid);
      return GetAccountNameFromSid(id);
    }

    /// <summary>
    /// Gets the SID (string) from the WellKnownSids enum.
    /// </summary>
    /// <param name="wellKnownSid">The WellKnownSids enum from where to get the SID.</param>
    /// <returns>System.String</returns>
    public static string GetWellKnowSid(WellKnownSids wellKnownSid)
    {
      // Stays empty for any enum value without a case below.
      string sid = "";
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
        default:
          break;
      }
      return sid;
    }

    #endregion

    #region ValidateCredentials Methods.

    /// <summary>
    /// Verifies user's credentials.
    /// </summary>
    /// <param name="domainName">Name of the domain.</param>
    /// <param name="userName">Name of the user.</param>
    /// <param name="password">The password.</param>
    /// <returns></returns>
    public static bool CheckUserCredentials(string domainName, string userName, string password)
    {
      Tracer.LogEntrance(domainName, userName, "***");
      IntPtr token = IntPtr.Zero;
      // Logon type 3 is a network logon and provider 0 is the default provider. The token is only
      // used to prove the password and is closed at once.
      bool result = Win32.LogonUser(userName, domainName, password,
        3, 0, ref token);
      // When the logon fails the token is still zero and is passed to CloseHandle anyway. The
      // result comes only from LogonUser.
      CloseHandle(token);
      Tracer.LogExit(result);
      return result;
    }

    /// <summary>
    /// Returns a live logon token. The caller owns it and must close it, since this method never
    /// does.
    /// </summary>
    public static IntPtr LogonUser(string domainName, string userName, string password)
    {
      Tracer.LogEntrance();
      IntPtr token = IntPtr.Zero;
      if (domainName == null)
      {
        // A null domain means a local account on this machine.
        domainName = Environment.MachineName;
      }
      if (Tracer.Enabled)
        Tracer.Log("Logging on user '{0}' from domain '{1}'.", userName, domainName);
      bool success = Win32.LogonUser(userName, domainName, password,
        2, 0, ref token);
      if (!success)
      {
        int errCode = Marshal.GetLastWin32Error();
        if (Tracer.Enabled)
          Tracer.Log("An error occurred when logging on the user, error code is '{0}'.", errCode);
        throw new Win32Exception(errCode);
      }
      if (Tracer.Enabled)
        Tracer.Log("User successfully logged on, token value is '{0}'.", token);
      Tracer.LogExit();
      return token;
    }

    /// <summary>
    /// Returns the string SID from the accountname in the given domain.
    /// </summary>
    /// <param name="userName">The name of the account.</param>
    /// <returns> String sid </returns>
    public static string GetUserSidStringFromAccountName(string userName)
    {
      int cbSid = 0;
      int referencedDomainNameLength = 0;
      int sidType;

      //first call the LookupAccountName using empty values to get the correct size of the values returned
      Win32.LookupAccountName(null, userName, IntPtr.Zero, ref cbSid, null, ref referencedDomainNameLength, out sidType);

      // The first call fails on purpose and only fills in the required sizes, in characters for
      // the domain and in bytes for the SID.
      StringBuilder referencedDomainName = new StringBuilder(referencedDomainNameLength);

      IntPtr userSid = Marshal.AllocHGlobal(cbSid);
      try
      {
        //then call the API with the pointer and StringBuilder in order to store the results
        if (!Win32.LookupAccountName(null, userName, userSid,
            ref cbSid, referencedDomainName, ref referencedDomainNameLength, out sidType))
        {
          throw new Win32Exception();
        }
        IntPtr stringSid;
        if (!ConvertSidToStringSid(userSid, out stringSid))
        {
          throw new Win32Exception();
        }
        string strSid = Marshal.PtrToStringAuto(stringSid);
        // Memory returned by ConvertSidToStringSid belongs to the system and is released here
        // before the string copy is returned.
        Marshal.FreeHGlobal(stringSid);
        return strSid;
      }
      finally
      {
        Marshal.FreeHGlobal(userSid);
      }
    }

    /// <summary>
    /// Gets the account name from an indicated SID.
    /// </summary>
    /// <param name="sid">The sid in string format to convert.</param>
    /// <returns>System.String</returns>
    public static string GetAccountNameFromSid(string sid)
    {
      if (string.IsNullOrEmpty(sid))
        throw new ArgumentNullException("sid", "sid cannot be null or empty");

      string accountName = "";
      IntPtr psid = IntPtr.Zero;
      bool success = ConvertStringSidToSid(sid, ref psid);

      // An unparsable SID string does not throw here. The method returns an empty string instead.
      if (success)
      {
        int bufcbName = 0, bufReferencedDomainName = 0, peUse;

        // Get the amount of memory space to allocate for the buffers
        LookupAccountSid(null, psid, null, ref bufcbName, null, ref bufReferencedDomainName, out peUse);
        // The probe call is expected to fail. Any error other than a too-small buffer means the
        // SID cannot be resolved, for example because it is unknown.
        int lastError = Marshal.GetLastWin32Error();

        // Check if the buffersize is too small.
        if (lastError != bufferToSmallError)
        {
          throw new Win32Exception(lastError);
        }

        // The probe reports sizes that include the terminating null, so these capacities fit the
        // full name.
        StringBuilder name = new StringBuilder(bufcbName), referencedDomainName = new StringBuilder(bufReferencedDomainName);

        // Now make the actual API call to return the account name from the SID string
        success = LookupAccountSid(null, psid, name, ref bufcbName, referencedDomainName, ref bufReferencedDomainName, out peUse);
        if (!success)
        {
          throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Only the account name is returned. The domain part is read but dropped.
        accountName = name.ToString();
      }
      return accountName;
    }

    /// <summary>
    /// Gets the account name from an indicated SID.
    /// </summary>
    /// <param name="zid">The sid as a byte array to convert.</param>
    /// <returns>System.String</returns>
    public static string GetAccountNameFromSid(byte[] zid)
    {
      if (zid == null)
        throw new ArgumentNullException("zid", "zid cannot be null");

      int bufcbName = 0, bufReferencedDomainName = 0, peUse;

      // Get the amount of memory space to allocate for the buffers
      LookupAccountSid(null, zid, null, ref bufcbName, null, ref bufReferencedDomainName, out peUse);
      int lastError = Marshal.GetLastWin32Error();

      // Check if the buffersize is too small.
      if (lastError != bufferToSmallError)
      {
        throw new Win32Exception(lastError);
      }

      StringBuilder name = new StringBuilder(bufcbName), referencedDomainName = new StringBuilder(bufReferencedDomainName);

      // Now make the actual API call to return the account name from the SID string
      bool success = LookupAccountSid(null, zid, name, ref bufcbName, referencedDomainName, ref bufReferencedDomainName, out peUse);

      if (!success)
      {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }
      string userName = name.ToString();
      return userName;
    }

    /// <summary>
    /// The SDDL string is applied as the DACL of the given path and replaces the existing access
    /// rules rather than merging with them.
    /// </summary>
    public static void SetSecurityWithSDDL(string directory, string sddl)
    {
      Tracer.LogEntrance(directory, sddl);
      IntPtr sd = IntPtr.Zero;
      long sdLength;
      int result = ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, ref sd, out sdLength);
      // A nonzero result means the SDDL parsed. A zero result means malformed SDDL and raises the
      // last Win32 error.
      if (result > 0)
      {
        result = SetFileSecurity(directory, DACL_SECURITY_INFORMATION, sd);
        if (result == 0)
        {
          var exception = new Win32Exception(Marshal.GetLastWin32Error());
          Tracer.LogExit(exception);
          throw exception;
        }
      }
      else
      {
        var exception = new Win32Exception(Marshal.GetLastWin32Error());
        Tracer.LogExit(exception);
        throw exception;
      }
      Tracer.LogExit();
    }

    public static string ConvertSidToString(byte[] sid)
    {
      string s;
      // The return value is not checked, so an invalid SID yields null.
      ConvertSidToStringSid(sid, out s);
      return s;
    }

    public static byte[] ConvertStringSidToSid(string stringSid)
    {
      IntPtr sid = IntPtr.Zero;
      bool success = ConvertStringSidToSid(stringSid, ref sid);

      if (!success)
      {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }
      // The SID length is read from the native buffer so the managed copy matches its exact size.
      int sidLength = (int)GetLengthSid(sid);
      byte[] binarySid = new byte[sidLength];
      Marshal.Copy(sid, binarySid, 0, sidLength);
      Marshal.FreeHGlobal(sid);
      return binarySid;
    }


    /// <summary>
    /// Checks user credentials against the local user account database or either Active Directory.
    /// The result will be returned as an enum.
    /// </summary>
    /// <param name="domainName">Name of the domain.</param>
    /// <param name="userName">Name of the user.</param>
    /// <param name="password">The password.</param>
    /// <returns></returns>
    public static UserLogonState GetUserLogonState(string domainName, string userName, string password)
    {
      Tracer.LogEntrance(domainName, userName, "***");
      IntPtr token = IntPtr.Zero;
      UserLogonState result = UserLogonState.Success;
      // Network logon as in CheckUserCredentials. On success the token is closed straight away.
      if (Win32.LogonUser(userName, domainName, password,
      3, 0, ref token))
        CloseHandle(token);
      else
      {
        int returnCode = Marshal.GetLastWin32Error();
        Tracer.Log("LogonUser API returned '{0}'", returnCode);
        // Win32 error codes that UserLogonState defines become a state value. Any other code is
        // treated as a real failure and thrown.
        if (Enum.IsDefined(typeof(UserLogonState), returnCode))
          result = (UserLogonState)returnCode;
        else
        {
          var exception = new Win32Exception(returnCode);
          Tracer.LogExit(exception);
          throw exception;
        }
      }
      Tracer.LogExit(result);
      return result;
    }

    #endregion

    #region Nested type: Win32

    private class Win32
    {
      [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
      public static extern bool LogonUser(String pszUsername, string pszDomain, string pszPassword,
      int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

      [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
      public static extern bool LookupAccountName(string lpSystemName, string lpAccountName, IntPtr psid,
            ref int cbsid, StringBuilder domainName, ref int cbdomainLength, out int pUse);
    }

    #endregion


  }
}
