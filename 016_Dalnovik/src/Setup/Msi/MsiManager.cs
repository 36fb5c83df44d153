/*
 * Installs an MSI package by running msiexec.exe against the file whose existence the constructor
 * checks. The shorter InstallMsiPackage overloads supply defaults (empty properties, traced
 * parameters, reduced UI) and all end in the three-argument overload. That overload builds the
 * msiexec command line, starts the process and blocks until it exits. It then turns any nonzero
 * exit code into a Win32Exception after writing it to the event log. When traceParameters is
 * false, the arguments pass through Mask before reaching the trace or event log.
 */
namespace Dalnovik.Setup.Msi
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security.Permissions;

    using Dalnovik.Diagnostics;
    using Dalnovik.Extensions;

    /// <summary>
    /// Handles silent installations of msi-installation packages.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class MsiManager
    {
        #region Constants and Fields

        /// <summary>
        /// Stored exactly as given; a relative path is resolved against the current directory only
        /// when an install runs, not here.
        /// </summary>
        private readonly string packageFile;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MsiManager"/> class.
        /// </summary>
        /// <param name="packageFileName">
        /// MSI package file to handle.
        /// </param>
        public MsiManager(string packageFileName)
        {
            Tracer.LogEntrance(packageFileName);

            this.packageFile = packageFileName;

            // The file's existence is checked only at construction, not again before each install.
            if (!File.Exists(this.packageFile))
            {
                var fileNotFoundException = new FileNotFoundException("Msi package file not found.", this.packageFile);
                // Logged to the event log and trace before throwing, so the failure is recorded
                // even if the caller catches the exception.
                Logger.LogExceptionToEventLog(fileNotFoundException, "Error occured when searching for msi package.");
                Tracer.LogExit(fileNotFoundException);
                throw fileNotFoundException;
            }

            Tracer.LogExit();
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Installs the msi-file.
        /// </summary>
        public void InstallMsiPackage()
        {
            Tracer.LogEntrance();
            // An empty string leaves the properties slot of the command line blank, with
            // parameters traced and the reduced UI level used.
            this.InstallMsiPackage(string.Empty);
            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the msi-file with the specified msi properties.
        /// </summary>
        /// <param name="msiProperties">
        /// The msi properties.
        /// </param>
        public void InstallMsiPackage(string msiProperties)
        {
            this.InstallMsiPackage(msiProperties, true, MsiGuiLevel.Reduced);
        }

        /// <summary>
        /// Installs the msi-file with the specified msi properties.
        /// </summary>
        /// <param name="msiProperties">
        /// The msi properties.
        /// </param>
        /// <param name="traceParameters">
        /// Should parameters be visible in tracelog.
        /// </param>
        public void InstallMsiPackage(string msiProperties, bool traceParameters)
        {
            this.InstallMsiPackage(msiProperties, traceParameters, MsiGuiLevel.Reduced);
        }

        /// <summary>
        /// Installs the msi-file with the specified msi properties.
        /// </summary>
        /// <param name="msiProperties">
        /// The msi properties.
        /// </param>
        /// <param name="traceParameters">
        /// Should parameters be visible in tracelog.
        /// </param>
        /// <param name="displayOption">
        /// The display option for setup-execution.
        /// </param>
        public void InstallMsiPackage(string msiProperties, bool traceParameters, MsiGuiLevel displayOption)
        {
            if (traceParameters)
                Tracer.LogEntrance(msiProperties, displayOption);
            else
                Tracer.LogEntrance();

            // The working directory is the package's folder, and msiexec is located through the
            // expanded %windir% variable rather than the search path.
            var processStartInfo = new ProcessStartInfo
                                   {
                                       UseShellExecute = false,
                                       WorkingDirectory = Path.GetDirectoryName(this.packageFile),
                                       FileName = Environment.ExpandEnvironmentVariables(@"%windir%\system32\msiexec.exe")
                                   };

            string displayParameter;

            // Maps each UI level to its msiexec quiet switch; an undefined enum value throws here,
            // before any process is started.
            switch (displayOption)
            {
                case MsiGuiLevel.None:
                    displayParameter = "/qn";
                    break;

                case MsiGuiLevel.Basic:
                    displayParameter = "/qb";
                    break;

                case MsiGuiLevel.Reduced:
                    displayParameter = "/qr";
                    break;

                case MsiGuiLevel.Full:
                    displayParameter = "/qf";
                    break;

                default:
                    throw new ArgumentOutOfRangeException("displayOption");
            }

            string msiLogParameters = string.Empty;

            // Log only, if tracerlog is enabled!
            if (Tracer.Enabled)
            {
                // The MSI log goes beside the trace file and is named after the package: package
                // C:\pkg\app.msi with trace D:\logs\trace.txt gives /log "D:\logs\app.msi.log".
                // With tracing disabled, the slot stays empty.
                string currentLogDirectory = Path.GetDirectoryName(Tracer.TraceFile);
                string msiLogFile = Path.GetFileName(this.packageFile) + ".log";
                string msiLogPath = Path.Combine(currentLogDirectory, msiLogFile);
                msiLogParameters = string.Format("/log \"{0}\"", msiLogPath);
            }

            // ALLUSERS=1 is always passed. For example, properties "A=1" with the Reduced level
            // give: /i "C:\pkg\app.msi" ALLUSERS=1 A=1 /qr followed by the log part.
            processStartInfo.Arguments = string.Format(
                                                       CultureInfo.InvariantCulture,
                                                       "/i \"{0}\" ALLUSERS=1 {1} {2} {3}",
                                                       Path.GetFullPath(this.packageFile),
                                                       msiProperties,
                                                       displayParameter,
                                                       msiLogParameters);

            if (traceParameters)
                Tracer.Log("Starting process with file name '{0}', arguments '{1}'", processStartInfo.FileName, processStartInfo.Arguments);
            else
                Tracer.Log("Starting process with file name '{0}', arguments '{1}'", processStartInfo.FileName, processStartInfo.Arguments.Mask());

            var process = new Process { StartInfo = processStartInfo };

            process.Start();
            // Waits with no timeout, so this call blocks for as long as msiexec runs.
            process.WaitForExit();

            int exitCode = process.ExitCode;

            // Every nonzero exit code is treated as failure; the Win32Exception is built from that
            // code, so its message is the system text for it.
            if (exitCode != 0)
            {
                var win32Exception = new Win32Exception(exitCode);
                // Applies the same masking rule as the trace, so hidden properties never reach the
                // event log.
                string loggedArguments = traceParameters ? processStartInfo.Arguments : processStartInfo.Arguments.Mask();
                Logger.LogExceptionToEventLog(win32Exception, "Error occured when installing msi package. Arguments = " + loggedArguments);
                Tracer.LogExit(win32Exception);
                throw win32Exception;
            }

            Tracer.LogExit();
        }
        #endregion
    }
}
