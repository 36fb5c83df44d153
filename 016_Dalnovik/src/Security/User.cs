/*
 * Names well-known security accounts and groups, and maps logon results to Win32 error codes.
 */
namespace Dalnovik.Security
{
    using System;
    using System.DirectoryServices;
    using System.Security.Principal;

    /// <summary>
    /// Members carry plain ordinals 0 to 16, not SID values, so turning one into a
    /// SecurityIdentifier needs an explicit mapping.
    /// </summary>
    public enum WellKnownSids
    {
        Everyone,

        NetworkUsers,

        Interactive,

        Anonymous,

        AuthenticatedUsers,

        LocalSystem,

        LocalService,

        NetworkService,

        Administrators,

        Users,

        Guests,

        PowerUsers,

        AccountOperators,

        ServerOperators,

        PrintOperators,

        BackupOperators,

        Replicators,
    }

    /// <summary>
    /// Nonzero values equal Win32 error codes, for example 1326 for a logon failure, so a native
    /// error number casts straight to this enum. Any other code yields an unnamed value.
    /// </summary>
    [Serializable]
    public enum UserLogonState
    {
        Success = 0, 

        // LoginUserEx specific states
        WrongPassword = 1326, 

        PasswordExpired = 1330, 

        Disabled = 1331,

        MustChangePassword = 1907
    }
}
