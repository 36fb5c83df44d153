/*
 * Lists the two kinds of database that Services.Install and GetHighestAvailableDatabaseVersion
 * switch on.
 */
namespace Dalnovik.DatabaseInstaller
{
    public enum CaltafenDatabaseType
    {
        Caltafen3,
        SelfServicePortal
    }
}
