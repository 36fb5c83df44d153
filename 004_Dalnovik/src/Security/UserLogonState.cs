/*
 * Logon outcomes; nonzero values are Win32 error codes, so a returned code can be cast.
 */
using System;

namespace Dalnovik.Security
{
    [Serializable]
    public enum UserLogonState
    {
        Success = 0,
        WrongPassword = 1326,
        PasswordExpired = 1330, //ERROR_PASSWORD_EXPIRED
        Disabled = 1331,
        MustChangePassword = 1907
    }
}
