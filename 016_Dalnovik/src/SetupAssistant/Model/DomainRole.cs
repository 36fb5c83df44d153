namespace Dalnovik.SetupAssistant.Model
{
    // http://msdn.microsoft.com/en-us/library/ms682023(v=vs.85).aspx
    internal enum DomainRole
    {
        //DomainRoleStandaloneWorkstation
        StandaloneWorkstation,

        //DomainRoleMemberWorkstation
        MemberWorkstation,

        //DomainRoleStandaloneServer
        StandaloneServer,

        //DomainRoleMemberServer
        MemberServer,

        //DomainRoleBackupDomainController
        BackupDomainController,

        //DomainRolePrimaryDomainController
        PrimaryDomainController
    }
}
