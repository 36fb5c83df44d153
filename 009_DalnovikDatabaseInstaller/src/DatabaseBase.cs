/*
 * Common base for a target database. It holds the instance and database names, opens connections
 * on demand, reads the stored version and install date from soDatabaseInformation, and collects
 * embedded SQL scripts for its database type. Subclasses supply the resource groups;
 * GetScriptsToExecute gathers their scripts, and ScriptExecutor runs them through RunSqlScript on
 * the lazily built SMO chain of connection, server and database. Direct queries such as
 * TableExists use separate SqlClient connections built from ConnectionString and closed after each
 * call.
 */
namespace Dalnovik.DatabaseInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Reflection;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;
    using Dalnovik.Data;
    using Dalnovik.Diagnostics;

    public abstract class DatabaseBase
    {
        private readonly string _databaseName;

        private readonly string _sqlInstanceName;

        /// <summary>
        /// Cached result of HighestScriptVersion; null until the first read.
        /// </summary>
        private int? _highestScriptVersion;

        /// <summary>
        /// _serverConnection, _sqlServer and _sqlDatabase are each created on first use by their
        /// matching property and reused afterwards.
        /// </summary>
        private ServerConnection _serverConnection;

        private Database _sqlDatabase;

        private Server _sqlServer;

        protected DatabaseBase(string sqlInstanceName, string databaseName, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance(sqlInstanceName, databaseName, databaseType);

            _sqlInstanceName = sqlInstanceName;
            _databaseName = databaseName;
            this.DatabaseType = databaseType;

            Tracer.LogExit();
        }

        /// <summary>
        /// Reading this property builds and connects the SMO server if that has not happened yet.
        /// </summary>
        public string ServerName => this.SqlServer.NetName;

        /// <summary>
        /// Read once per instance from the embedded update scripts. Building a CaltafenUpgrader
        /// reads the current database version as well as the script names.
        /// </summary>
        internal int HighestScriptVersion
        {
            get
            {
                if (!_highestScriptVersion.HasValue)
                {
                    // A throwaway upgrader scans the update script names for this database type.
                    // The value it returns is kept for the rest of this instance's life.
                    _highestScriptVersion = new CaltafenUpgrader(this).HighestScriptVersion;
                }

                return _highestScriptVersion.Value;
            }
        }

        public CaltafenDatabaseType DatabaseType { get; private set; }

        public Database SqlDatabase
        {
            get
            {
                if (_sqlDatabase == null)
                {
                    // Looked up by name on the server once, then reused until Disconnect clears
                    // it.
                    _sqlDatabase = this.SqlServer.Databases[_databaseName];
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
                    _sqlServer = new Server(this.ServerConnection);
                }

                return _sqlServer;
            }
        }

        private ServerConnection ServerConnection
        {
            get
            {
                if (_serverConnection == null)
                {
                    _serverConnection = new ServerConnection(_sqlInstanceName) { LoginSecure = true };
                }

                // Reconnects a connection that has been closed, so every caller of this property
                // gets an open connection.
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
                // Throws when either name is null or empty instead of building a connection string
                // with a blank part.
                if (string.IsNullOrEmpty(_sqlInstanceName) || string.IsNullOrEmpty(_databaseName))
                    throw new Exception("The server name and/or database name has not been set.");

                // Uses integrated security, matching the LoginSecure SMO connections; the
                // Application Name labels these sessions on the server.
                return string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True;Application Name=Caltafen Database Updater", _sqlInstanceName, _databaseName);
            }
        }

        public virtual int DatabaseVersion
        {
            get
            {
                Tracer.LogEntrance();

                int dbVersion = 0;
                // A database without soDatabaseInformation, such as a newly created one, reports
                // version 0 instead of failing.
                if (TableExists("soDatabaseInformation"))
                {
                    SqlConnection connection = new SqlConnection(ConnectionString);

                    try
                    {
                        // The value is cast to int, so the column must hold an int. A null result
                        // is logged as the exit value and thrown, so a table that is present but
                        // unreadable is an error, unlike a missing table.
                        object val = SqlHelper.ExecuteScalar(connection, CommandType.Text, "SELECT DatabaseVersion FROM soDatabaseInformation");

                        if (val != null)
                        {
                            dbVersion = (int)val;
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
                        // Closes only when open, so a connection that never opened is left as it
                        // is.
                        if (connection.State == ConnectionState.Open)
                            connection.Close();
                    }
                }

                Tracer.LogExit(dbVersion);
                return dbVersion;
            }
        }

        public DateTime? DatabaseInstallationDate
        {
            get
            {
                Tracer.LogEntrance();

                // Stays null when soDatabaseInformation is missing; otherwise a null result
                // throws, as in DatabaseVersion.
                DateTime? dbInstallationDate = null;

                if (TableExists("soDatabaseInformation"))
                {
                    SqlConnection connection = new SqlConnection(ConnectionString);

                    try
                    {
                        object val = SqlHelper.ExecuteScalar(connection, CommandType.Text, "SELECT InstallDate FROM soDatabaseInformation");

                        if (val != null)
                        {
                            dbInstallationDate = (DateTime)val;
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
                            connection.Close();
                    }
                }

                Tracer.LogExit(dbInstallationDate);
                return dbInstallationDate;
            }
        }

        /// <summary>
        /// Builds the run list in two phases: the base scripts of every group first, then each
        /// group's views, triggers and procedures in that order. Base scripts carry no
        /// dependencies, so they run in this order in the executor's first pass; later scripts may
        /// be deferred until their dependencies have run. The groups come from the database
        /// argument, not from this instance.
        /// </summary>
        internal ICollection<Script> GetScriptsToExecute(DatabaseBase database)
        {
            // Enumerated twice below. Both subclasses return a List, so the same group objects
            // serve both loops.
            IEnumerable<IResourceGroup> resourceGroups = database.GetResourceGroups();
            var scripts = new List<Script>();

            foreach (IResourceGroup resource in resourceGroups)
            {
                scripts.AddRange(resource.GetRequiredBaseScripts());
            }
            foreach (IResourceGroup resource in resourceGroups)
            {
                scripts.AddRange(resource.GetViewScripts());
                scripts.AddRange(resource.GetTriggerScripts());
                scripts.AddRange(resource.GetProcedureScripts());
            }

            return scripts;
        }

        /// <summary>
        /// A resource is selected only if its name contains both the filter and the database type
        /// name. For example, "Deploy.Views" together with "Caltafen3" selects only Caltafen3
        /// deploy views.
        /// </summary>
        internal List<Script> GetScriptsFromResource(string filter, bool hasDependencies)
        {
            Tracer.LogEntrance(filter, hasDependencies);

            Assembly assembly = Assembly.GetExecutingAssembly();
            var list = new List<Script>();

            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // Both tests are plain, case-sensitive substring checks. Matches are kept in the
                // order GetManifestResourceNames returns them.
                if (resourceName.Contains(filter) && resourceName.Contains(this.DatabaseType.ToString()))
                {
                    list.Add(new Script(resourceName, hasDependencies));
                }
            }

            Tracer.LogExit(list);
            return list;
        }

        public void Disconnect()
        {
            // Does nothing unless the SMO connection exists and is open. Clears the cached
            // connection and database object but keeps the cached server object.
            if (_serverConnection != null && _serverConnection.IsOpen)
            {
                _serverConnection.Disconnect();
                _serverConnection = null;
                _sqlDatabase = null;
            }
        }

        public static bool Exists(string serverName, string databaseName)
        {
            Tracer.LogEntrance(serverName, databaseName);

            bool result = false;
            // Opens its own connection for this single check, independent of any instance. The
            // finally block disconnects it even if the lookup throws.
            ServerConnection serverConnection = new ServerConnection(serverName) { LoginSecure = true };

            try
            {
                serverConnection.Connect();

                var server = new Server(serverConnection);

                if (server.Databases.Contains(databaseName))
                {
                    result = true;
                }
            }
            finally
            {
                if (serverConnection.IsOpen)
                {
                    serverConnection.Disconnect();
                }
            }

            Tracer.LogExit(result);
            return result;
        }

        public virtual bool TableExists(string tableName)
        {
            Tracer.LogEntrance(tableName);

            // Doubles single quotes so the name stays inside the SQL string literal; a null name
            // becomes an empty string and finds no table. The schema is not checked, so a table of
            // that name in any schema counts.
            string sql = string.Format(
                "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}'", (tableName ?? string.Empty).Replace("'", "''"));

            DataTable dataTable = this.CallSelect(sql);

            bool result = dataTable.Rows.Count > 0;

            Tracer.LogExit(result);
            return result;
        }

        private DataTable CallSelect(string sql)
        {
            // Logs a placeholder rather than the SQL text; the text itself is logged only on
            // failure.
            Tracer.LogEntrance("(sql)");

            SqlConnection connection = null;
            SqlDataReader reader = null;
            DataTable dataTable;

            try
            {
                connection = new SqlConnection(this.ConnectionString);

                reader = SqlHelper.ExecuteReader(connection, CommandType.Text, sql);

                dataTable = SqlHelper.GenerateDataTableFromReader(reader);
            }
            catch (Exception ex)
            {
                // Logs the exception and each of its inner exceptions, then the failing SQL, and
                // rethrows with the original stack.
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    Tracer.Log(inner);
                }

                Tracer.Log(sql);
                Tracer.LogExit(ex);
                throw;
            }
            finally
            {
                // Closes the reader before the connection. Either may be null if an earlier step
                // threw.
                if (reader != null)
                    reader.Close();
                if (connection != null && connection.State == ConnectionState.Open)
                    connection.Close();
            }

            Tracer.LogExit(dataTable);
            return dataTable;
        }

        public virtual void RunSqlScript(string scriptContent)
        {
            Tracer.LogEntrance("(sql)");

            try
            {
                // Runs on the cached SMO database, so the same connection stays open between
                // scripts until Disconnect.
                this.SqlDatabase.ExecuteNonQuery(scriptContent);
            }
            catch (Exception ex)
            {
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    Tracer.Log(inner);
                }

                Tracer.Log(scriptContent);
                Tracer.LogExit(ex);
                throw;
            }

            Tracer.LogExit();
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", _sqlInstanceName, _databaseName);
        }

        /// <summary>
        /// Each database type implements this to list the product and upgrade groups whose scripts
        /// GetScriptsToExecute collects.
        /// </summary>
        internal abstract IEnumerable<IResourceGroup> GetResourceGroups();
    }
}
