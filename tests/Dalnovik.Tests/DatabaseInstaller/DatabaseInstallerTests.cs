/*
 * Checks the database installer without a SQL Server. RecordingDatabase reports either every
 * product table present at one version or none, and stores each script it is sent.
 * GetScriptsToExecute picks base, data, object and update scripts from that state, and
 * ScriptExecutor runs them through the database while reporting each name with a progress ratio.
 * The tests check order, count, version range and the security configurations, and the last test
 * splits the stored scripts into batches with SMO's own splitter, reached by reflection.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Dalnovik.DatabaseInstaller;
using Microsoft.SqlServer.Management.Common;
using Xunit;

namespace Dalnovik.Tests.DatabaseInstaller
{
    /// <summary>
    /// The main database without a SQL Server: every product table exists at the given version, or
    /// none does (null: a new database); the scripts it is sent are kept, not run.
    /// </summary>
    internal class RecordingDatabase : CaltafenDatabase
    {
        /// <summary>
        /// Null means no tables and no stored version; a value means every table exists at that
        /// version.
        /// </summary>
        private readonly int? _version;

        public readonly List<string> Sent = new List<string>();

        public RecordingDatabase(int? version) : base("localhost", "Caltafen3")
        {
            _version = version;
        }

        public override bool TableExists(string tableName) => _version.HasValue;

        /// <summary>
        /// With no version, the base property supplies the value.
        /// </summary>
        public override int DatabaseVersion => _version ?? base.DatabaseVersion;

        /// <summary>
        /// Keeps the script text in sending order, so Sent lines up with the order of execution.
        /// </summary>
        public override void RunSqlScript(string scriptContent) => Sent.Add(scriptContent);
    }

    public class DatabaseInstallerTests
    {
        private static RecordingDatabase InstallNew(List<string> executed, List<double> ratios)
        {
            var database = new RecordingDatabase(null);
            // Each callback gives a script's object name, trimmed here, and the fraction done so
            // far; the last call is expected to report 1.0.
            ScriptExecutor.ExecuteScripts(database, database.GetScriptsToExecute(database), (name, ratio) =>
            {
                executed.Add(name.Trim());
                ratios.Add(ratio);
            });
            return database;
        }

        [Fact]
        public void InstallsANewDatabaseBaseAndUpdatesFirstThenEachObjectAfterItsDependencies()
        {
            var executed = new List<string>();
            var ratios = new List<double>();
            var database = InstallNew(executed, ratios);

            // The base and data scripts come first, then updates 1000-1010 and 1010-1020, then the
            // views and procedures, 17 scripts in all, with each object run after the ones it
            // reads from.
            Assert.Equal(new[] { "CommonBase", "CommonData", "DeployBase", "InventoryBase", "CommandBase", "SepBase", "1000-1010", "1010-1020" }, executed.Take(8));
            Assert.Equal(17, executed.Count);
            Assert.Equal(1.0, ratios.Last());
            Assert.True(executed.IndexOf("soRepInvViewUsers") < executed.IndexOf("soRepInvViewComputers"));
            Assert.True(executed.IndexOf("soRepInvViewComputers") < executed.IndexOf("soRepGetInvComputers"));
            Assert.True(executed.IndexOf("soRepCmdViewExecutions") < executed.IndexOf("soRepSelectCmdExecutions"));
            // The version read back after the install is the one the last update script sets.
            Assert.Contains("DatabaseVersion = " + database.HighestScriptVersion, database.Sent[7]);
        }

        /// <summary>
        /// A database at 1000 needs both updates, at 1010 only the second, and at 1020 none. At
        /// 1030, newer than any script, it also gets none, so it is never taken back. Base and data
        /// scripts are never sent to an installed database.
        /// </summary>
        [Theory]
        [InlineData(1000, new[] { "1000-1010", "1010-1020" })]
        [InlineData(1010, new[] { "1010-1020" })]
        [InlineData(1020, new string[0])]
        [InlineData(1030, new string[0])]
        public void UpgradesAnInstalledDatabaseFromItsVersionAndNeverBackFromANewerOne(int version, string[] updates)
        {
            var database = new RecordingDatabase(version);
            var scripts = database.GetScriptsToExecute(database);

            Assert.Equal(updates, scripts.Where(s => s.FullName.Contains(".Update.")).Select(s => s.ObjectName));
            Assert.DoesNotContain(scripts, s => s.ObjectName.EndsWith("Base") || s.ObjectName.EndsWith("Data"));
        }

        [Theory]
        [InlineData(CaltafenDatabaseType.Caltafen3, 1020)]
        [InlineData(CaltafenDatabaseType.SelfServicePortal, 1010)]
        public void HighestAvailableVersionComesFromTheUpdateScriptsOfThatDatabase(CaltafenDatabaseType type, int expected)
        {
            // The expected highest versions come from each database type's own update scripts:
            // 1020 for the main database and 1010 for the self-service portal.
            Assert.Equal(expected, Services.GetHighestAvailableDatabaseVersion("localhost", "Caltafen3", type));
        }

        /// <summary>
        /// Each row gives a configuration, an object name, whether that object is a view, and
        /// whether the configuration is expected to own it.
        /// </summary>
        [Theory]
        [InlineData(SecurityConfigurationTypes.Inventory, "soPrincipal", false, true)]
        [InlineData(SecurityConfigurationTypes.Inventory, "soPrincipalGroup", false, false)]
        [InlineData(SecurityConfigurationTypes.Command, "soInvComputer", false, false)]
        [InlineData(SecurityConfigurationTypes.Command, "soRepInvViewComputers", true, true)]
        [InlineData(SecurityConfigurationTypes.Sep, "soRepCmdViewExecutions", true, false)]
        public void EachReportingConfigurationGrantsOnTheTablesAndViewsItOwns(SecurityConfigurationTypes type, string name, bool isView, bool owned)
        {
            var permission = SecurityManager.GetSecurityConfiguration(type);

            Assert.Equal(owned, isView ? permission.OwnsView(name) : permission.OwnsTable(name));
        }

        /// <summary>
        /// RunSqlScript hands each script whole to SMO, which splits it on GO before sending; that
        /// splitter is private to SMO, and a ServerConnection cannot be built on Mono.
        /// </summary>
        private static IEnumerable<string> SmoBatches(string script)
        {
            // GetUninitializedObject makes an instance without running any constructor, so nothing
            // tries to connect.
            var connection = FormatterServices.GetUninitializedObject(typeof(ServerConnection));
            var getStatements = typeof(ServerConnection).GetMethod("GetStatements", BindingFlags.NonPublic | BindingFlags.Instance);
            // GetStatements takes the script, the execution type and a zero third argument, and
            // returns the batches as a StringCollection.
            return ((StringCollection)getStatements.Invoke(connection, new object[] { script, ExecutionTypes.Default, 0 })).Cast<string>();
        }

        [Fact]
        public void EveryBatchThatCreatesAViewTriggerOrProcedureStartsWithIt()
        {
            var database = InstallNew(new List<string>(), new List<double>());
            // Strips leading whitespace, block comments and line comments, so a batch that opens
            // with a comment still counts as starting with its statement.
            var leadingComments = new Regex(@"^\s*(/\*.*?\*/\s*|--[^\n]*\s*)*", RegexOptions.Singleline);

            var batches = database.Sent.SelectMany(SmoBatches).ToList();
            // SQL Server requires CREATE VIEW, TRIGGER and PROCEDURE to begin their batch, so each
            // of the 9 matching batches must start with CREATE once leading comments are removed.
            var creating = batches.Where(b => Regex.IsMatch(b, @"CREATE\s+(VIEW|TRIGGER|PROCEDURE)")).ToList();

            Assert.Equal(9, creating.Count);
            Assert.All(creating, b => Assert.StartsWith("CREATE ", leadingComments.Replace(b, string.Empty)));
            // Sent[7] is the 1010-1020 update script, and its first batch must be the ALTER TABLE
            // alone.
            Assert.Equal(new[] { "ALTER TABLE dbo.soDatabaseInformation ADD UpdateDate datetime NULL" }, SmoBatches(database.Sent[7]).Take(1).Select(b => b.Trim()));
        }
    }
}
