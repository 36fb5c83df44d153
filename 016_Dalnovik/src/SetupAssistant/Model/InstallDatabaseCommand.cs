using System;
using Dalnovik.DatabaseInstaller;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Installs or upgrades the product's database, named by the DatabaseName attribute and of the
    /// DatabaseType attribute's type, with the reporting role of the SecurityConfiguration attribute
    /// (None when absent), on the SQL Server instance that the output property DatabaseInstance
    /// takes from the step that selects it.
    /// </summary>
    [StepCommand(StepType.InstallDatabase)]
    public class InstallDatabaseCommand : StepBase
    {
        public InstallDatabaseCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string DatabaseInstance
        {
            get { return GetOutputProperty("DatabaseInstance"); }
        }

        public string DatabaseName
        {
            get { return GetProperty("DatabaseName"); }
        }

        public CaltafenDatabaseType DatabaseType
        {
            get { return (CaltafenDatabaseType)Enum.Parse(typeof(CaltafenDatabaseType), GetProperty("DatabaseType")); }
        }

        public SecurityConfigurationTypes SecurityConfiguration
        {
            get { return (SecurityConfigurationTypes)Enum.Parse(typeof(SecurityConfigurationTypes), GetProperty("SecurityConfiguration", SecurityConfigurationTypes.None.ToString())); }
        }

        protected override bool UseProgressBar
        {
            get { return true; }
        }

        public override bool IsProgressBarIndeterminate
        {
            get { return false; }
        }

        protected internal override void Execute()
        {
            Tracer.LogEntrance(DatabaseInstance, DatabaseName, DatabaseType, SecurityConfiguration);
            // A failure ends the progress in ExecuteCommand, which shows it.
            StartProgress();
            DatabaseInstaller.Services.Install(DatabaseInstance, DatabaseName, SecurityConfiguration, OnProgressChanged, DatabaseType);
            EndProgress();
            Tracer.LogExit();
        }

        /// <summary>
        /// Each script the installer runs is shown with the share of the work done.
        /// </summary>
        private void OnProgressChanged(string scriptName, double progressRatio)
        {
            StatusMessage = scriptName;
            ProgressValue = progressRatio;
        }

        /// <summary>
        /// Done when the database is at the newest script version and has its reporting role.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(DatabaseInstance)
                && !DatabaseInstaller.Services.IsUpgradeRequired(DatabaseInstance, DatabaseName, DatabaseType, SecurityConfiguration);
        }
    }
}
