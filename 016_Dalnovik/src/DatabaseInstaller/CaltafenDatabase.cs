/*
 * Describes the Caltafen3 database to the installer. It lists the resource groups whose scripts
 * build the database, and it can create an empty database on a server. Create returns a new
 * instance whether or not the database already existed.
 */
#region

using System.Collections.Generic;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Dalnovik.Diagnostics;

#endregion

namespace Dalnovik.DatabaseInstaller
{
    internal class CaltafenDatabase : DatabaseBase
    {
        public CaltafenDatabase(string serverName, string databaseName)
            : base(serverName, databaseName, CaltafenDatabaseType.Caltafen3)
        {
        }

        internal override IEnumerable<IResourceGroup> GetResourceGroups()
        {
            // Four products, each given a group name and a second name argument, with the upgrader
            // last; GetScriptsToExecute walks the groups in this order.
            var resourceGroups = new List<IResourceGroup>
                                     {
                                         new CaltafenProduct("Common", "soDatabaseInformation", this),
                                         new CaltafenProduct("Deploy", "Computer", this),
                                         new CaltafenProduct("Inventory", "soInvComputerCategory", this),
                                         new CaltafenProduct("Command", "soCmdExecution", this),
                                         new CaltafenUpgrader(this)
                                     };

            return resourceGroups;
        }

        public static CaltafenDatabase Create(string serverName, string databaseName)
        {
            var serverConnection = new ServerConnection(serverName)
                {
                    LoginSecure = true
                };
            var server = new Server(serverConnection);
            // A database that already exists is left untouched, options included; only a missing
            // one is created.
            if (!server.Databases.Contains(databaseName))
            {
                var database = new Database(server, databaseName);
                database.Create();
                database.DatabaseOptions.AutoUpdateStatistics = true;
                database.DatabaseOptions.RecoveryModel = RecoveryModel.Simple;
                // Option changes made after Create reach the server only through Alter.
                database.DatabaseOptions.Alter();
            }
            return new CaltafenDatabase(serverName, databaseName);
        }
    }
}
