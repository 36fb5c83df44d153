/*
 * Lists the SQL Server instances that SMO can find and the database names on one instance, turning
 * SMO's DataTable rows into DatabaseServerInstance objects.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Management.Smo;
using Dalnovik.Diagnostics;

namespace Dalnovik.DatabaseInstaller
{
    internal class SqlServerBrowser
    {
        public static List<DatabaseServerInstance> GetDatabaseServerInstances(bool localOnly)
        {
            Tracer.LogEntrance(localOnly);
            List<DatabaseServerInstance> instances = new List<DatabaseServerInstance>();

            // Request a list of all the servers from Microsoft library
            DataTable dataTable = SmoApplication.EnumAvailableSqlServers(localOnly);

            foreach (DataRow dataRow in dataTable.Rows)
            {
                string name = DeNullify(dataRow["Name"]);
                // Rows whose Name is null, DBNull or empty are skipped; only named instances are
                // returned.
                if(!string.IsNullOrEmpty(name))
                {
                    string version = DeNullify(dataRow["Version"]);
                    bool isClustered = (bool)dataRow["IsClustered"];

                    instances.Add(new DatabaseServerInstance(name, version, isClustered));
                }
            }

            Tracer.LogExit(instances);
            return instances;
        }

        /// <summary>
        /// Maps null and DBNull to an empty string, so callers can test the result with
        /// IsNullOrEmpty.
        /// </summary>
        private static string DeNullify(object value)
        {
            if(value == null || value is System.DBNull)
            {
                return string.Empty;
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Returns an empty list for a null or empty instance name without connecting; otherwise
        /// connects through SMO and lists every database name.
        /// </summary>
        public static IEnumerable<string> GetDatabases(string serverInstanceName)
        {
            var list = new List<string>();
            if(!string.IsNullOrEmpty(serverInstanceName))
            {
                var sqlServer = new Server(serverInstanceName);
                foreach (Database database in sqlServer.Databases)
                {
                    list.Add(database.Name);
                }
            }
            return list;
        }
    }
}
