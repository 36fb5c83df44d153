/*
 * Describes the Caltafen3 database. It lists the resource groups whose embedded scripts install or
 * upgrade that database. It also offers a factory that creates the database on the SQL Server
 * instance when it is absent and then returns a wrapper for it. DatabaseBase.GetScriptsToExecute
 * consumes the group list: it takes the base scripts from every group first, then the views,
 * triggers and procedures.
 */
namespace Dalnovik.DatabaseInstaller
{
    using System.Collections.Generic;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;

    internal class CaltafenDatabase : DatabaseBase
    {
        public CaltafenDatabase(string sqlInstanceName, string databaseName)
            : base(sqlInstanceName, databaseName, CaltafenDatabaseType.Caltafen3)
        {
        }

        internal override IEnumerable<IResourceGroup> GetResourceGroups()
        {
            // Each product is tied to a table whose presence marks it as installed; for example,
            // Deploy counts as installed once the Computer table exists. The upgrader comes last,
            // so its update scripts follow every product's base scripts in the base phase.
            var groups = new List<IResourceGroup>
                             {
                                 new CaltafenProduct("Common", "soDatabaseInformation", this),
                                 new CaltafenProduct("Deploy", "Computer", this),
                                 new CaltafenProduct("Inventory", "soInvComputerCategory", this),
                                 new CaltafenProduct("Command", "soCmdExecution", this),
                                 new CaltafenProduct("Sep", "soSepPrincipal", this),
                                 new CaltafenUpgrader(this)
                             };

            return groups;
        }

        public static CaltafenDatabase Create(string sqlInstanceName, string databaseName)
        {
            // Connects with Windows authentication. If a database of that name already exists,
            // nothing is created and the existing database keeps its current options.
            var sqlConnection = new ServerConnection(sqlInstanceName) { LoginSecure = true };
            var server = new Server(sqlConnection);

            if (!server.Databases.Contains(databaseName))
            {
                Database database = new Database(server, databaseName);
                database.Create();

                database.DatabaseOptions.AutoUpdateStatistics = true;
                database.DatabaseOptions.RecoveryModel = RecoveryModel.Simple;
                database.DatabaseOptions.Alter();
            }

            return new CaltafenDatabase(sqlInstanceName, databaseName);
        }
    }
}
