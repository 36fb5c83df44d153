/*
 * Installs IIS as a setup step and reports whether it is present. Validate decides the state. On
 * builds below 6000 it only checks that the W3SVC service exists. Otherwise it builds IisSettings
 * once from the comma-separated IisSettings property and asks whether those components are
 * installed. Execute runs an external installer inside a SysWow64Disabler scope, waits for it, and
 * on the legacy path shows a restart notice. The newer path reads _iisSettings, which only
 * ReadIisSettings assigns, so Validate has to run before Execute there.
 */
namespace Dalnovik.SetupAssistant.Model
{
    #region Using directives

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using Dalnovik.Diagnostics;
    using Dalnovik.IO;
    using Dalnovik.Identity;
    using Dalnovik.SetupAssistant.ViewModel;

    #endregion

    /// <summary>
    /// Combined command for turning on IIS.
    /// </summary>
    [StepCommand(StepType.IisInstalled)]
    public class IisInstalledCommand : StepBase
    {
        /// <summary>
        /// Computed once in the constructor, it selects both the installer that Execute starts and
        /// the check that Validate uses.
        /// </summary>
        private readonly bool _isLegacyIISServer;
        /// <summary>
        /// Null until the first ReadIisSettings call, then kept for the lifetime of the object.
        /// </summary>
        private IisSettings _iisSettings;

        public IisInstalledCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            _isLegacyIISServer = Environment.OSVersion.Version.Build < 6000;
        }

        protected override bool UseProgressBar
        {
            get { return true; }
        }

        private void ReadIisSettings()
        {
            // Repeated Validate calls reuse the parsed settings instead of enabling the features
            // again.
            if (_iisSettings != null)
                return;

            _iisSettings = new IisSettings();
            var settings = GetProperty("IisSettings");
            // Entries are passed on untrimmed, so "A, B" enables "A" and " B", and an empty
            // segment is passed as an empty name.
            foreach (var settingName in settings.Split(','))
            {
                _iisSettings.EnableFeature(settingName);
            }
        }

        #region IStepCommand implementation

        protected internal override void Execute()
        {
            try
            {
                // The installer run and the message both happen inside the disabler scope, which
                // is disposed even if either of them throws.
                using (new SysWow64Disabler())
                {
                    InstalIisFeature();
                    DisplayRestartMessage();
                }
            }
            catch (Exception e)
            {
                // Tags the exception with a title, and the bare throw rethrows it with its
                // original stack trace.
                e.Data["Title"] = "Error installing the IIS";
                throw;
            }
        }

        private void InstalIisFeature()
        {
            string fileName, arguments;
            if (_isLegacyIISServer)
            {
                fileName = "RunDll32.exe";
                arguments = "shell32.dll,Control_RunDLL appwiz.cpl,,2";
            }
            else
            {
                fileName = Path.Combine(Environment.ExpandEnvironmentVariables("%WINDIR%"), @"System32\pkgmgr.exe");
                arguments = _iisSettings.GetPackageManagerParameters();
                var logfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnovik");
                // The /l switch writes the log to a Dalnovik folder under local application data,
                // with a timestamped file name; hh is the 12-hour clock.
                arguments = string.Format("{0} /l:{1}\\iisfeatureinstallationlog-{2}", arguments, logfilePath, DateTime.Now.ToString("yyyy-MM-dd_hh_mm"));
            }

            Tracer.Log("Starting process {0} with arguments '{1}'", fileName, arguments);
            var psi = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            using (var process = Process.Start(psi))
            {
                Tracer.Log("Waiting for '{0}' (pid {1}) to exit", process.ProcessName, process.Id);
                // Blocks until the installer finishes. The exit code is only logged and does not
                // change the outcome of Execute.
                process.WaitForExit();
                Tracer.Log("Process exited with code {0}.", process.ExitCode);
            }
        }

        private void DisplayRestartMessage()
        {
            if (_isLegacyIISServer)
            {
                try
                {
                    VMServices.DisplayMessage("After the IIS is installed the Setup Assistant have to be restarted in order for you to select a web site", "Restart Setup Assistant");
                }
                catch
                {
                }
            }
        }

        protected internal override bool Validate()
        {
            var result = false;

            if (_isLegacyIISServer)
            {
                if (LocalComputerInformation.ServiceExists("W3SVC"))
                    result = true;

                return result;
            }

            ReadIisSettings();

            if (_iisSettings.IsComponentsInstalled())
                result = true;

            return result;
        }

        #endregion
    }
}
