using System;
using System.Collections.Generic;
using System.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.DatabaseInstaller
{
    /// <summary>
    /// Contains services that a client (clients include the Windows GUI and Caltafen Deploy)
    /// might want to use to perform installations or upgrades of the Caltafen 2.0 database.
    /// </summary>
    public static class Services
    {
        /// <summary>
        /// Adds an usernam to a database role.
        /// </summary>
        /// <param name="serverInstanceName">The name of the Sql server instance.</param>
        /// <param name="databaseName">Name of the database on the server instance.</param>
        /// <param name="windowsLogon">Name of windows logon. This has to be NTAURHORITY\account for service accounts.</param>
        ///<param name="role">Name of the role to join the user.</param>
        public static void AddUserToDatabaseRole(string serverInstanceName, string databaseName, string windowsLogon, string role)
        {
            var caltafenDatabase = new CaltafenDatabase(serverInstanceName, databaseName);
            SecurityManager.ConfigureDatabasePermissions(caltafenDatabase, windowsLogon, role);
        }

        /// <summary>
        /// Creates/upgrades a Sql Server database to the latest version.
        /// </summary>
        /// <param name="serverInstanceName">The name of the Sql server instance.</param>
        /// <param name="databaseName">Name of the database on the server instance.</param>
        /// <param name="securityToApply">Security configuration to apply to the database.</param>
        /// <param name="progressChanged">Will be called repeatedly as the upgrade progresses.</param>
        /// <param name="databaseType">Specifies which type of database should be installed.</param>
        public static void Install(string serverInstanceName, string databaseName, SecurityConfigurationTypes securityToApply, ProgressChanged progressChanged, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, securityToApply, progressChanged);

            // An unknown databaseType matches no case, so the call just logs and returns without
            // doing anything.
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

        private static void InstallSSSPDatabase(string instanceName, string databaseName, ProgressChanged progressChanged)
        {
            Tracer.LogEntrance(instanceName, databaseName, progressChanged);

            SelfServiceDatabase ssspDatabase = null;

            try
            {
                // Same create-or-open rule as the main database, but with no security step. The
                // self service portal database always gets only its scripts, and there is no
                // version guard before them.
                ssspDatabase = DatabaseBase.Exists(instanceName, databaseName)
                                   ? new SelfServiceDatabase(instanceName, databaseName)
                                   : SelfServiceDatabase.Create(instanceName, databaseName);

                ICollection<Script> scripts = ssspDatabase.GetScriptsToExecute(ssspDatabase);
                ScriptExecutor.ExecuteScripts(ssspDatabase, scripts, progressChanged);
            }
            finally
            {
                // ssspDatabase stays null when Exists or Create throws, so the null check keeps
                // the finally block from hiding the first exception behind a second one.
                if (ssspDatabase != null)
                    ssspDatabase.Disconnect();
            }

            Tracer.LogExit();
        }

        private static void InstallCaltafen3Database(string serverInstanceName, string databaseName, SecurityConfigurationTypes securityToApply, ProgressChanged progressChanged)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, securityToApply, progressChanged);

            CaltafenDatabase caltafenDatabase = null;

            try
            {
                // An existing database is opened as it is, and a missing one is created first.
                // Both go through the same script selection, so a new database gets every script
                // from the start.
                caltafenDatabase = DatabaseBase.Exists(serverInstanceName, databaseName)
                                   ? new CaltafenDatabase(serverInstanceName, databaseName)
                                   : CaltafenDatabase.Create(serverInstanceName, databaseName);

                // Runs the scripts only when the installed version is not higher than the newest
                // available script version, so an equal version still goes through the script path
                // and reapplies its permissions. A database that is newer than every script is
                // never scripted back, and only its missing reporting security is added.
                if (!IsCurrentDatabaseNewer(serverInstanceName, databaseName, CaltafenDatabaseType.Caltafen3))
                {
                    // Save security configurations, scripting over existing scripts will cause
                    // all permissions to vanish
                    List<DatabasePermission> securityConfigurations = SecurityManager.GetExistingSecurityConfigurations(caltafenDatabase, securityToApply);

                    ICollection<Script> scripts = caltafenDatabase.GetScriptsToExecute(caltafenDatabase);
                    ScriptExecutor.ExecuteScripts(caltafenDatabase, scripts, progressChanged);

                    // Permissions are reapplied only after every script has run, because rerunning
                    // scripts over existing objects drops the grants saved above. Moving this loop
                    // before the scripts would lose them again.
                    foreach (DatabasePermission securityConfiguration in securityConfigurations)
                    {
                        SecurityManager.ConfigureReportingPermissions(caltafenDatabase, securityConfiguration, progressChanged);
                    }
                }
                else
                {
                    // This branch never runs scripts, so only the role selected by securityToApply
                    // is checked and added. Grants that were already in place are left as they
                    // are.
                    if (IsSecurityConfigurationMissing(serverInstanceName, databaseName, securityToApply))
                    {
                        // Newer database version but missing security configuration, add it
                        SecurityManager.ConfigureReportingPermissions(caltafenDatabase, securityToApply, progressChanged);
                    }
                }
            }
            finally
            {
                // Disconnects even when scripting or permission setup throws. It is skipped when
                // opening or creating the database failed, because nothing was assigned yet.
                if (caltafenDatabase != null)
                    caltafenDatabase.Disconnect();
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Configures the database to give the needed permissions for applications writing audit reports
        /// and viewing reports.
        /// Will have no effect if the security configuration has already been applied.
        /// </summary>
        /// <param name="serverInstanceName">The name of the Sql server instance.</param>
        /// <param name="databaseName">Name of the database on the server instance.</param>
        /// <param name="type">Security configuration to apply to the database.</param>
        /// <param name="progressChanged">Will be called repeatedly as the upgrade progresses.</param>
        public static void ConfigureReportingSecurity(string serverInstanceName, string databaseName, SecurityConfigurationTypes type, ProgressChanged progressChanged)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, type, progressChanged);

            // A missing database is skipped quietly instead of being created. This call only
            // changes permissions and never installs.
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                var caltafenDatabase = new CaltafenDatabase(serverInstanceName, databaseName);

                //Configure permissions for writing and reading from the database
                SecurityManager.ConfigureReportingPermissions(caltafenDatabase, SecurityManager.GetSecurityConfiguration(type), progressChanged);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Gets the version of the database or zero if it hasn't been set.
        /// </summary>
        /// <param name="serverInstanceName">The name of the Sql server instance.</param>
        /// <param name="databaseName">Name of the database on the server instance.</param>
        public static int GetCurrentDatabaseVersion(string serverInstanceName, string databaseName)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName);

            int result = 0;
            // Returns 0 when the database is absent, which is lower than any script version, so an
            // absent database always counts as outdated once scripts exist.
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                var caltafenDatabase = new CaltafenDatabase(serverInstanceName, databaseName);
                result = caltafenDatabase.DatabaseVersion;
                caltafenDatabase.Disconnect();
            }

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Gets the version from the latest change script or zero if there are no scripts.
        /// </summary>
        public static int GetHighestAvailableDatabaseVersion(string instanceName, string databaseName, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance();

            DatabaseBase database = null;
            switch (databaseType)
            {
                case CaltafenDatabaseType.Caltafen3:
                    database = new CaltafenDatabase(instanceName, databaseName);
                    break;
                case CaltafenDatabaseType.SelfServicePortal:
                    database = new SelfServiceDatabase(instanceName, databaseName);
                    break;
            }

            // An unknown databaseType leaves database null and gives 0. With the 0 from a missing
            // database this compares as not outdated.
            int result = database == null ? 0 : database.HighestScriptVersion;

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Gets date of last updated database.
        /// </summary>
        public static DateTime? GetCurrentDatabaseTimestamp(string serverInstanceName, string databaseName)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName);

            DateTime? result = null;
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                var caltafenDatabase = new CaltafenDatabase(serverInstanceName, databaseName);
                result = caltafenDatabase.DatabaseInstallationDate;
                caltafenDatabase.Disconnect();
            }

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Executes a sql script, will block until all scripts have been run.
        /// </summary>
        public static void RunScript(string serverInstanceName, string databaseName, string sql)
        {
            Tracer.LogEntrance(serverInstanceName, databaseName, sql);

            // The script is dropped without any notice when the database does not exist.
            if (DatabaseBase.Exists(serverInstanceName, databaseName))
            {
                var caltafenDatabase = new CaltafenDatabase(serverInstanceName, databaseName);
                caltafenDatabase.RunSqlScript(sql);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Gets available Sql server instances on this network.
        /// </summary>
        public static List<DatabaseServerInstance> GetDatabaseServerInstances()
        {
            return GetDatabaseServerInstances(false);
        }

        /// <summary>
        /// Gets available Sql server instances on this network.
        /// </summary>
        /// <param name="localOnly">If true, only local server instances will be returned.</param>
        public static List<DatabaseServerInstance> GetDatabaseServerInstances(bool localOnly)
        {
            return SqlServerBrowser.GetDatabaseServerInstances(localOnly);
        }

        /// <summary>
        /// Gets database names for the instance.
        /// </summary>
        /// <param name="serverInstanceName">Sql Server instance name.</param>
        /// <returns>IEnumerable string values with database names.</returns>
        public static IEnumerable<string> GetDatabaseNames(string serverInstanceName)
        {
            return SqlServerBrowser.GetDatabases(serverInstanceName);
        }

        /// <summary>
        /// Gets if there is a database to upgrade or new permissions need to be configured.
        /// </summary>
        public static bool IsUpgradeRequired(string databaseInstance, string databaseName, CaltafenDatabaseType databaseType, SecurityConfigurationTypes securityConfigurationType)
        {
            Tracer.LogEntrance(databaseInstance, databaseName, databaseType, securityConfigurationType);

            // Either condition alone makes an upgrade needed. For example, current 5 against
            // latest 5 is still required when the chosen role has not been granted yet.
            bool result = IsDatabaseVersionOutdated(databaseInstance, databaseName, databaseType) || IsSecurityConfigurationMissing(databaseInstance, databaseName, securityConfigurationType);

            return Tracer.LogExit(result);
        }

        private static bool IsSecurityConfigurationMissing(string databaseInstance, string databaseName, SecurityConfigurationTypes securityConfigurationType)
        {
            Tracer.LogEntrance(databaseInstance, databaseName, securityConfigurationType);

            // None asks for no reporting role, so nothing can be missing and the database is not
            // opened.
            if (securityConfigurationType == SecurityConfigurationTypes.None)
            {
                return Tracer.LogExit(false);
            }

            var database = new CaltafenDatabase(databaseInstance, databaseName);
            // Single throws when the configuration list has no entry, or more than one, for this
            // type, so every non-None enum value needs exactly one matching entry.
            DatabasePermission databasePermission = SecurityManager.AllSecurityConfigurations.Single(sc => sc.Name == securityConfigurationType);
            bool result = !SecurityManager.IsSecurityConfigured(database, databasePermission);

            return Tracer.LogExit(result);
        }

        private static bool IsDatabaseVersionOutdated(string databaseInstance, string databaseName, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance(databaseInstance, databaseName, databaseType);

            int currentVersion = GetCurrentDatabaseVersion(databaseInstance, databaseName);
            int latestVersion = GetHighestAvailableDatabaseVersion(databaseInstance, databaseName, databaseType);
            Tracer.Log("Database versions, current:{0}, latest:{1}", currentVersion, latestVersion);
            // Strictly lower only. An equal version is current, and a higher one is handled by
            // IsCurrentDatabaseNewer.
            bool result = currentVersion < latestVersion;

            return Tracer.LogExit(result);
        }

        private static bool IsCurrentDatabaseNewer(string databaseInstance, string databaseName, CaltafenDatabaseType databaseType)
        {
            Tracer.LogEntrance(databaseInstance, databaseName, databaseType);

            int currentVersion = GetCurrentDatabaseVersion(databaseInstance, databaseName);
            int latestVersion = GetHighestAvailableDatabaseVersion(databaseInstance, databaseName, databaseType);
            // Strictly higher only, so an equal version still lets Install rerun the scripts and
            // reapply permissions.
            bool result = currentVersion > latestVersion;

            return Tracer.LogExit(result);
        }
    }
}
