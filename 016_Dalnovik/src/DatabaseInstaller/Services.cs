/*
 * Provides the public entry points for installing or upgrading a database, applying reporting
 * security, reading version data, running SQL and browsing servers. Install dispatches on the
 * database type, opens an existing database or creates a new one, executes the scripts that
 * database selects, and disconnects in a finally block. The Caltafen3 path then applies reporting
 * permissions through SecurityManager. The query methods check existence first and return 0, null
 * or nothing for a missing database.
 */
using System;
using System.Collections.Generic;
using Dalnovik.Diagnostics;

namespace Dalnovik.DatabaseInstaller
{
    public static class Services
    {
        #region Installations

        public static void AddUserToDatabaseRole(string serverInstanceName, string databaseName, string windowsLogon, string role)
        {
            CaltafenDatabase database = new CaltafenDatabase(serverInstanceName, databaseName);
            SecurityManager.ConfigureDatabasePermissions(database, windowsLogon, role);
        }

        /// <summary>
        /// Dispatches on the database type; a value matching neither case does nothing. Only the
        /// Caltafen3 path uses securityToApply.
        /// </summary>
        public static void Install(string serverInstanceName, string databaseName, SecurityConfigurationTypes securityToApply, ProgressChanged progressChanged, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, securityToApply, progressChanged);
            switch (databaseType)
            {
                case CaltafenDatabaseType.Caltafen3:
                    InstallCaltafen3Database(serverInstanceName, databaseName, securityToApply, progressChanged);
                    break;
                case CaltafenDatabaseType.SelfServicePortal:
                    InstallSSSPDatabase(serverInstanceName, databaseName, progressChanged);
                    break;
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Opens the portal database if it exists or creates it, runs the scripts the database
        /// object selects for itself, and disconnects even when a script fails.
        /// </summary>
        private static void InstallSSSPDatabase(string instanceName, string databaseName, ProgressChanged progressChanged)
        {
            Tracer.LogEntrance(instanceName, databaseName, progressChanged);
            SelfServiceDatabase database = null;

            try
            {
                database = (DatabaseBase.Exists(instanceName, databaseName))
                               ? new SelfServiceDatabase(instanceName, databaseName)
                               : SelfServiceDatabase.Create(instanceName, databaseName);

                ICollection<Script> scripts = database.GetScriptsToExecute(database);
                ScriptExecutor.ExecuteScripts(database, scripts, progressChanged);
            }
            finally
            {
                if(database != null)
                {
                    database.Disconnect();
                }
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Follows the same open-or-create and script flow as the portal path, then adds reporting
        /// security after the scripts.
        /// </summary>
        private static void InstallCaltafen3Database(string serverInstanceName, string databaseName, SecurityConfigurationTypes securityToApply, ProgressChanged progressChanged)
        {
            CaltafenDatabase database = null;
            try
            {
                database = (DatabaseBase.Exists(serverInstanceName, databaseName))
                               ? new CaltafenDatabase(serverInstanceName, databaseName)
                               : CaltafenDatabase.Create(serverInstanceName, databaseName);

                // Existing setups are read before the scripts run, so the list reflects reader
                // roles present before this install, plus the requested one.
                List<DatabasePermission> databasePermissions = SecurityManager.GetExistingSecurityConfigurations(database, securityToApply);
                ICollection<Script> scripts = database.GetScriptsToExecute(database);
                ScriptExecutor.ExecuteScripts(database, scripts, progressChanged);

                // Grants run after the scripts, so objects the scripts created receive rights.
                // Each setup restarts its progress at 0.1.
                foreach (var securityPermission in databasePermissions)
                {
                    SecurityManager.ConfigureReportingPermissions(database, securityPermission, progressChanged);
                }
            }
            finally
            {
                if(database != null)
                {
                    database.Disconnect();
                }
            }
        }

        /// <summary>
        /// Applies one setup to an existing database without running scripts; a missing database is
        /// skipped silently.
        /// </summary>
        public static void ConfigureReportingSecurity(string serverInstanceName, string databaseName, SecurityConfigurationTypes type, ProgressChanged progressChanged)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, type, progressChanged);
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                CaltafenDatabase database = new CaltafenDatabase(serverInstanceName, databaseName);
                SecurityManager.ConfigureReportingPermissions(database, SecurityManager.GetSecurityConfiguration(type), progressChanged);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Returns 0 when the database does not exist; otherwise reads the installed version and
        /// disconnects.
        /// </summary>
        public static int GetCurrentDatabaseVersion(string serverInstanceName, string databaseName)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName);
            int databaseVersion = 0;
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                CaltafenDatabase database = new CaltafenDatabase(serverInstanceName, databaseName);
                databaseVersion = database.DatabaseVersion;
                database.Disconnect();
            }
            Tracer.LogExit(databaseVersion);
            return databaseVersion;
        }

        /// <summary>
        /// Builds a database object for the type without checking that the database exists, and
        /// asks it for its highest script version; an unknown type gives 0.
        /// </summary>
        public static int GetHighestAvailableDatabaseVersion(string instanceName, string databaseName, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance();
            DatabaseBase dbCheck = null;
            switch (databaseType)
            {
                case CaltafenDatabaseType.Caltafen3:
                    dbCheck = new CaltafenDatabase(instanceName, databaseName);
                    break;
                case CaltafenDatabaseType.SelfServicePortal:
                    dbCheck = new SelfServiceDatabase(instanceName, databaseName);
                    break;
            }
            int highestVersion = (dbCheck != null) ? dbCheck.HighestScriptVersion : 0;
            Tracer.LogExit(highestVersion);
            return highestVersion;
        }

        /// <summary>
        /// Returns null when the database does not exist; otherwise returns the recorded
        /// installation date.
        /// </summary>
        public static DateTime? GetCurrentDatabaseTimestamp(string serverInstanceName, string databaseName)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName);
            DateTime? currentDatabaseVersionTimestamp = null;
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                CaltafenDatabase database = new CaltafenDatabase(serverInstanceName, databaseName);
                currentDatabaseVersionTimestamp = database.DatabaseInstallationDate;
                database.Disconnect();
            }
            Tracer.LogExit(currentDatabaseVersionTimestamp);
            return currentDatabaseVersionTimestamp;
        }

        /// <summary>
        /// Runs raw SQL against an existing database; nothing happens when the database is missing.
        /// </summary>
        public static void RunScript(string serverInstanceName, string databaseName, string sql)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, sql);
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                CaltafenDatabase database = new CaltafenDatabase(serverInstanceName, databaseName);
                database.RunSqlScript(sql);
            }
            Tracer.LogExit();
        }
        #endregion

        #region Browsers

        /// <summary>
        /// Searches for instances beyond the local machine, since localOnly is false.
        /// </summary>
        public static List<DatabaseServerInstance> GetDatabaseServerInstances()
        {
            return GetDatabaseServerInstances(false);
        }

        public static List<DatabaseServerInstance> GetDatabaseServerInstances(bool localOnly)
        {
            return SqlServerBrowser.GetDatabaseServerInstances(localOnly);
        }

        public static IEnumerable<string> GetDatabaseNames(string serverInstanceName)
        {
            return SqlServerBrowser.GetDatabases(serverInstanceName);
        }

        #endregion
    }
}
