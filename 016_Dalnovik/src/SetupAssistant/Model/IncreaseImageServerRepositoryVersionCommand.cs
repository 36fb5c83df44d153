/*
 * Reads the deployment repository drive from the local machine registry and builds the repository
 * folder from it. If a version.ini file already exists there, Execute treats the run as an upgrade
 * and increments the source version through a DirectoryVersionManager that persists to that
 * folder. Execute then sets a flag that Validate reports, so Validate returns true only after
 * Execute has run to its end. The registry is read again on every property access; nothing is
 * cached between calls.
 */
using System.IO;
using Dalnovik.Diagnostics;
using Dalnovik.IO;
using Dalnovik.OSDeploy;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.IncreaseImageServerRepositoryVersion)]
    public class IncreaseImageServerRepositoryVersionCommand : StepBase
    {
        private const string RegistrySettingsRoot = @"SOFTWARE\Dalnovik\Caltafen Deploy\Image Server";
        private const string DeploymentRepositoryDriveRegistryValueName = "DeploymentRepositoryDrive";

        private DirectoryVersionManager _dirManager;
        private bool _hasBeenUpdated;

        public IncreaseImageServerRepositoryVersionCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            Tracer.LogEntrance(parentComponent, path);
            Tracer.LogExit();
        }

        /// <summary>
        /// True only when version.ini exists. When the drive value is missing, VersionFilePath is
        /// an empty string, File.Exists returns false, and no increment happens.
        /// </summary>
        private static bool IsUpgrade
        {
            get
            {
                Tracer.LogEntrance();
                return Tracer.LogExit(File.Exists(VersionFilePath));
            }
        }

        protected static string VersionFilePath
        {
            get
            {
                // The drive is checked first because Path.Combine throws on a null drive. That
                // keeps a missing registry value from failing the step.
                return string.IsNullOrEmpty(DeploymentRepositoryDrive) ? string.Empty : Path.Combine(DeploymentRepositoryPath, "version.ini");
            }
        }

        private static string DeploymentRepositoryPath
        {
            get
            {
                Tracer.LogEntrance();
                return Tracer.LogExit(Path.Combine(DeploymentRepositoryDrive, @"Caltafen\Deploy\DeploymentRepository"));
            }
        }

        private static string DeploymentRepositoryDrive
        {
            get
            {
                Tracer.LogEntrance();
                // The result may be null or empty when the value is not set. VersionFilePath
                // guards against that case before any path is built.
                var result = RegistrySettings.ReadString(Hive.LocalMachine, RegistrySettingsRoot, DeploymentRepositoryDriveRegistryValueName, null, RegistryRedirectionMode.OptimumForCurrentOS);
                return Tracer.LogExit(result);
            }
        }

        protected internal override void Execute()
        {
            Tracer.LogEntrance();
            if (IsUpgrade)
            {
                _dirManager = new DirectoryVersionManager(new IniFileVersionInfoPersister(DeploymentRepositoryPath));
                _dirManager.IncrementSourceVersion();
            }
            // Set on both branches, so a fresh install with no version file still validates as
            // done.
            _hasBeenUpdated = true;
            Tracer.LogExit();
        }

        protected internal override bool Validate()
        {
            Tracer.LogEntrance();
            return Tracer.LogExit(_hasBeenUpdated);
        }
    }
}
