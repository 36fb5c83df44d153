/*
 * Holds the server and database names of one installer target. It gives cached SMO objects for
 * that target, ADO.NET queries against it, and the list of embedded scripts to run. Derived
 * classes supply the resource groups, and GetScriptsToExecute and GetScriptsFromResource turn
 * those into Script objects. SqlServer and SqlDatabase share one ServerConnection, which is opened
 * on first use and reopened whenever it is found closed. CallSelect, DatabaseVersion and
 * DatabaseInstallationDate instead build their own SqlConnection from ConnectionString and close
 * it when done.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Dalnovik.Data;
using Dalnovik.Diagnostics;

#endregion

namespace Dalnovik.DatabaseInstaller
{
    public abstract class DatabaseBase
    {
        private readonly string _databaseName;

        private readonly string _serverName;

        /// <summary>
        /// Created on first use of the ServerConnection property and set back to null by
        /// Disconnect.
        /// </summary>
        private ServerConnection _serverConnection;

        private Database _sqlDatabase;

        private Server _sqlServer;

        private readonly CaltafenDatabaseType _databaseType;

        /// <summary>
        /// Null until HighestScriptVersion is first read; after that the cached value is returned
        /// without building another upgrader.
        /// </summary>
        private int? _highestScriptVersion;

        /// <summary>
        /// Each derived database returns the groups whose embedded scripts make up its schema.
        /// </summary>
        internal abstract IEnumerable<IResourceGroup> GetResourceGroups();

        protected DatabaseBase(string serverName, string databaseName, CaltafenDatabaseType databaseType)
        {
			_serverName = serverName;
            _databaseName = databaseName;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Reads the groups of the database passed in, not of this instance. Scripts are collected
        /// in two passes: first the base scripts of every group, then, group by group, its views,
        /// triggers and procedures. With groups A and B the list runs A base, B base, A views, A
        /// triggers, A procedures, B views, B triggers, B procedures.
        /// </summary>
        internal ICollection<Script> GetScriptsToExecute(DatabaseBase database)
        {
            var productResources = database.GetResourceGroups();
            var scriptsToExecute = new List<Script>();

            foreach (var productResource in productResources)
            {
                scriptsToExecute.AddRange(productResource.GetRequiredBaseScripts());
            }

            foreach (var productResource in productResources)
            {
                scriptsToExecute.AddRange(productResource.GetViewScripts());
                scriptsToExecute.AddRange(productResource.GetTriggerScripts());
                scriptsToExecute.AddRange(productResource.GetProcedureScripts());
            }

            return scriptsToExecute;
        }

        internal int HighestScriptVersion
        {
            get
            {
                // False only on the first read; later reads return the cached value.
                if (!_highestScriptVersion.HasValue)
                {
                    _highestScriptVersion = new CaltafenUpgrader(this).HighestScriptVersion;
                }
                return _highestScriptVersion.Value;
            }
        }


        /// <summary>
        /// Picks embedded resources whose name contains both the filter and the database type's
        /// name as text, for example Caltafen3 for CaltafenDatabase. Matching is by case-sensitive
        /// substring, so an empty filter matches every resource of this type. Results keep the
        /// order of GetManifestResourceNames, and the flag is passed to each Script unchanged. When
        /// nothing matches, an empty list is returned.
        /// </summary>
        internal List<Script> GetScriptsFromResource(string filter, bool hasDependencies)
        {
            Tracer.LogEntrance(filter, hasDependencies);

            Assembly a = Assembly.GetExecutingAssembly();
            var files = new List<Script>();

            foreach (string str in a.GetManifestResourceNames())
            {
                if (str.Contains(filter) && str.Contains(DatabaseType.ToString()))
                {
                    files.Add(new Script(str, hasDependencies));
                }
            }

            Tracer.LogExit(files);

            return files;
        }


        public CaltafenDatabaseType DatabaseType
        {
            get { return _databaseType; } 
        }

        public Database SqlDatabase
        {
            get
            {
                // Looked up by name once per connection; Disconnect clears it, so the next read
                // looks it up again.
                if (_sqlDatabase == null)
                {
                    _sqlDatabase = SqlServer.Databases[_databaseName];
                }
                return _sqlDatabase;
            }
        }

        public Server SqlServer
        {
            get
            {
                if (_sqlServer == null)
                {
                    _sqlServer = new Server(ServerConnection);
                }
                return _sqlServer;
            }
        }

        #region Connection

        /// <summary>
        /// Uses Windows integrated login. Each read reconnects if the connection is closed, so
        /// users of SqlServer and SqlDatabase never call Connect themselves.
        /// </summary>
        private ServerConnection ServerConnection
        {
            get
            {
                if (_serverConnection == null)
                {
                    _serverConnection = new ServerConnection(_serverName)
                        {
                            LoginSecure = true
                        };
                }
                if (!_serverConnection.IsOpen)
                {
                    _serverConnection.Connect();
                }

                return _serverConnection;
            }
        }

        protected string ConnectionString
        {
            get
            {
                // Both names are required; a null or empty one throws instead of producing a
                // string without a server or catalog.
                if (String.IsNullOrEmpty(_serverName) || String.IsNullOrEmpty(_databaseName))
                {
                    throw new Exception("The server name and/or database name has not been set.");
                }
                return String.Format(
                    "Data Source={0};Initial Catalog={1};Integrated Security=True;Application Name=Caltafen Database Updater",
                    _serverName, _databaseName);
            }
        }

        public void Disconnect()
        {
            // Does nothing if no connection was made or it is already closed; in that case the
            // cached database is kept too.
            if (_serverConnection != null && _serverConnection.IsOpen)
            {
                _serverConnection.Disconnect();
                _serverConnection = null;
                _sqlDatabase = null;
            }
        }

        #endregion

        /// <summary>
        /// Uses its own short-lived connection, independent of any instance. The connection is
        /// closed in finally even when Connect or the lookup throws.
        /// </summary>
        public static bool Exists(string serverName, string databaseName)
        {
            Tracer.LogEntrance(serverName, databaseName);
            bool exists = false;
            var serverConnection = new ServerConnection(serverName)
                {
                    LoginSecure = true
                };
            try
            {
                serverConnection.Connect();
                var server = new Server(serverConnection);

                if (server.Databases.Contains(databaseName))
                {
                    exists = true;
                }
            }
            finally
            {
                if (serverConnection.IsOpen)
                {
                    serverConnection.Disconnect();
                }
            }
            Tracer.LogExit(exists);
            return exists;
        }

        #region SqlCommands

        public bool TableExists(string tableName)
        {
            Tracer.LogEntrance(tableName);
            // Single quotes are doubled so the name stays one string literal, for example O'Brien
            // becomes 'O''Brien'. A null name is searched as an empty string. The match is on
            // table name only, in any schema.
            string sql = String.Format("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}'", (tableName ?? String.Empty).Replace("'", "''"));
            DataTable dataTable = CallSelect(sql);

            bool exists = dataTable.Rows.Count > 0;
            Tracer.LogExit(exists);
            return exists;
        }

        /// <summary>
        /// The reader is copied into a DataTable before finally closes the reader and the
        /// connection, so the returned table is still usable afterwards.
        /// </summary>
        private DataTable CallSelect(string sql)
        {
            // Only a placeholder is logged on entry; the SQL text itself is logged only when the
            // call fails.
            Tracer.LogEntrance("(sql)");
            SqlConnection connection = null;
            SqlDataReader reader = null;

            DataTable dataTable;
            try
            {
                connection = new SqlConnection(ConnectionString);
                reader = SqlHelper.ExecuteReader(connection, CommandType.Text, sql);
                dataTable = SqlHelper.GenerateDataTableFromReader(reader);
            }
            catch (Exception ex)
            {
                // Logs each exception in the inner chain, then the failing SQL, and rethrows with
                // throw so the original stack trace is kept.
                Exception tmp = ex;
                while (tmp != null)
                {
                    Tracer.Log(tmp);
                    tmp = tmp.InnerException;
                }
                Tracer.Log(sql);
                Tracer.LogExit(ex);
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }

            Tracer.LogExit(dataTable);
            return dataTable;
        }

        public void RunSqlScript(string scriptContent)
        {
            Tracer.LogEntrance("(sql)");

            try
            {
                // Runs through the SMO database, so it uses the shared ServerConnection rather
                // than ConnectionString.
                SqlDatabase.ExecuteNonQuery(scriptContent);
            }
            catch (Exception ex)
            {
                // Same logging as CallSelect: the whole inner-exception chain, then the script
                // text, then the original exception is rethrown.
                Exception tmp = ex;
                while (tmp != null)
                {
                    Tracer.Log(tmp);
                    tmp = tmp.InnerException;
                }
                Tracer.Log(scriptContent);
                Tracer.LogExit(ex);
                throw;
            }

            Tracer.LogExit();
        }

        #endregion

        public override string ToString()
        {
            return String.Format("{0}: {1}", _serverName, _databaseName);
        }

        #region Database Properties

        public int DatabaseVersion
        {
            get
            {
                Tracer.LogEntrance();
                int databaseVersion = 0;
                // A database without the information table reports version 0 instead of failing.
                if (TableExists("soDatabaseInformation"))
                {
                    var connection = new SqlConnection(ConnectionString);
                    try
                    {
                        object scalar = SqlHelper.ExecuteScalar(connection, CommandType.Text,
                                   "SELECT DatabaseVersion FROM soDatabaseInformation");
                        // A null result is treated as an error rather than as version 0.
                        if (scalar != null)
                        {
                            databaseVersion = (int)scalar;
                        }
                        else
                        {
                            Exception ex = new Exception("Database version could not be read from the database");
                            Tracer.LogExit(ex);
                            throw ex;
                        }
                    }
                    finally
                    {
                        // The connection is closed whether the read succeeded or threw.
                        if (connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                    }                                                    
                }
                Tracer.LogExit(databaseVersion);
                return databaseVersion;
            }
        }

        public DateTime? DatabaseInstallationDate
        {
            get
            {
                Tracer.LogEntrance();
                DateTime? installDate = null;
                // Without the information table the date is null, not an error. With the table
                // present, a null result throws, as in DatabaseVersion.
                if (TableExists("soDatabaseInformation"))
                {
                    var connection = new SqlConnection(ConnectionString);
                    try
                    {
                        object scalar = SqlHelper.ExecuteScalar(connection, CommandType.Text, "SELECT InstallDate FROM soDatabaseInformation");
                        if (scalar != null)
                        {
                            installDate = (DateTime) scalar;
                        }
                        else
                        {
                            Exception ex = new Exception("Database install date could not be read from the database");
                            Tracer.LogExit(ex);
                            throw ex;
                        }
                    }
                    finally
                    {
                        if (connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                    }

                }
                Tracer.LogExit(installDate);
                return installDate;
            }
        }

        #endregion
    }
}
