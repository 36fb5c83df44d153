namespace Dalnovik.Security
{
    /// <summary>
    /// Represents well known SIDs. 
    /// </summary>
    /// <remarks>
    /// Enumeration values corresponds to <code>WELL_KNOWN_SID_TYPE</code>. 
    /// </remarks>
    public enum WellKnownSids
    {
        /// <summary>
        /// Each value equals the matching WELL_KNOWN_SID_TYPE number, so it can be passed straight
        /// to native SID creation. Adding members out of order would break that mapping.
        /// </summary>
        Everyone = 0, //WinWorldSid
        NetworkUsers = 1, //WinNetworkSid, SECURITY_NETWORK_SID
        Interactive = 2, //WinInteractiveSid
        Anonymous = 3,   //WinAnonymousSid, SECURITY_NT_AUTHORITY, SECURITY_ANONYMOUS_LOGON_RID
        AuthenticatedUsers = 4, //WinAuthenticatedUserSid, SECURITY_NT_AUTHORITY, SECURITY_AUTHENTICATED_USER_RID
        LocalSystem = 5, //WinLocalSystemSid
        LocalService = 6, //WinLocalServiceSid
        NetworkService = 7, //WinNetworkServiceSid
        Administrators = 8, //WinBuiltinAdministratorsSid
        Users = 9, //WinBuiltinUsersSid
        Guests = 10, //WinBuiltinGuestsSid
        PowerUsers = 11, //WinBuiltinPowerUsersSid
        AccountOperators = 12, //WinBuiltinAccountOperatorsSid
        ServerOperators = 13, //WinBuiltinSystemOperatorsSid
        PrintOperators = 14, //WinBuiltinPrintOperatorsSid
        BackupOperators = 15, //WinBuiltinBackupOperatorsSid
        Replicators = 16 //WinBuiltinReplicatorSid
    }
}
