/*
 * Describes the self-service portal database to the installer. Only the Common product and the
 * upgrader supply its scripts, and Create makes the database on the server if it is missing.
 */
#region

using System.Collections.Generic;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Dalnovik.Diagnostics;

#endregion

namespace Dalnovik.DatabaseInstaller
{
    public class SelfServiceDatabase : DatabaseBase
    {
        public SelfServiceDatabase(string serverName, string databaseName)
            : base(serverName, databaseName, CaltafenDatabaseType.SelfServicePortal)
        {
        }

        internal override IEnumerable<IResourceGroup> GetResourceGroups()
        {
            // A smaller set than CaltafenDatabase; GetScriptsToExecute collects each group's
            // scripts in this order.
            var resourceGroups = new List<IResourceGroup>
                                     {
                                         new CaltafenProduct("Common", "soDatabaseInformation", this),
                                         new CaltafenUpgrader(this)
                                     };

            return resourceGroups;
        }

        public static SelfServiceDatabase Create(string instanceName, string databaseName)
        {
            var serverConnection = new ServerConnection(instanceName)
                {
                    LoginSecure = true
                };
            var server = new Server(serverConnection);
            // Only a missing database is created, with auto-updated statistics and the simple
            // recovery model; an existing one keeps its own options.
            if (!server.Databases.Contains(databaseName))
            {
                var database = new Database(server, databaseName);
                database.Create();
                database.DatabaseOptions.AutoUpdateStatistics = true;
                database.DatabaseOptions.RecoveryModel = RecoveryModel.Simple;
                database.DatabaseOptions.Alter();
            }
            return new SelfServiceDatabase(instanceName, databaseName);
        }
    }
}
