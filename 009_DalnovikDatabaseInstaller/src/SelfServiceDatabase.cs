/*
 * Describes the self-service portal database, which installs only the Common product and the
 * numbered updates. Because its type is SelfServicePortal, only embedded resources whose names
 * contain that type name are picked up. Create makes the database with Windows authentication when
 * it is absent, then returns the wrapper.
 */
namespace Dalnovik.DatabaseInstaller
{
    using System.Collections.Generic;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;

    public class SelfServiceDatabase : DatabaseBase
    {
        public SelfServiceDatabase(string sqlInstanceName, string databaseName)
            : base(sqlInstanceName, databaseName, CaltafenDatabaseType.SelfServicePortal)
        {
        }

        internal override IEnumerable<IResourceGroup> GetResourceGroups()
        {
            var groups = new List<IResourceGroup>
                             {
                                 new CaltafenProduct("Common", "soDatabaseInformation", this),
                                 new CaltafenUpgrader(this)
                             };

            return groups;
        }

        public static SelfServiceDatabase Create(string instanceName, string databaseName)
        {
            var sqlConnection = new ServerConnection(instanceName) { LoginSecure = true };
            var server = new Server(sqlConnection);

            // An existing database is left untouched. A new one gets automatic statistics updates
            // and the simple recovery model, which Alter applies after Create.
            if (!server.Databases.Contains(databaseName))
            {
                Database database = new Database(server, databaseName);
                database.Create();

                database.DatabaseOptions.AutoUpdateStatistics = true;
                database.DatabaseOptions.RecoveryModel = RecoveryModel.Simple;
                database.DatabaseOptions.Alter();
            }

            return new SelfServiceDatabase(instanceName, databaseName);
        }
    }
}
