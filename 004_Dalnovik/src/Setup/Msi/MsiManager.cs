using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using Dalnovik.Extensions;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
    /// <summary>
    /// This class can be used to start the installation process for a Microsoft Installer (MSI) package.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust"),
     PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class MsiManager
    {
        private readonly string _packageFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsiManager" /> class.
        /// </summary>
        /// <param name="packageFileName">Full path and file name of the MSI package.</param>
        public MsiManager(string packageFileName)
        {
            Tracer.LogEntrance(packageFileName);
            _packageFile = packageFileName;
            // The path is checked only here, not again before each install.
            if (!File.Exists(_packageFile))
            {
                var ex = new FileNotFoundException("MSI package file not found.", _packageFile);
                Logger.LogExceptionToEventLog(ex, "Error occurred when searching for MSI package.");
                Tracer.LogExit(ex);
                throw ex;
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Starts the MSI package installation.
        /// </summary>
        public void InstallMsiPackage()
        {
            Tracer.LogEntrance();
            InstallMsiPackage(string.Empty);
            Tracer.LogExit();
        }

        /// <summary>
        /// Starts the MSI package installation.
        /// </summary>
        /// <param name="msiProperties">MSI properties that can be passed to Msiexec.</param>
        public void InstallMsiPackage(string msiProperties)
        {
            // Defaults to tracing the masked properties and a reduced user interface.
            InstallMsiPackage(msiProperties, true, MsiGuiLevel.Reduced);
        }

        /// <summary>
        /// Starts the MSI package installation.
        /// </summary>
        /// <param name="msiProperties">MSI properties that can be passed to Msiexec.</param>
        /// <param name="traceParameters">Whether to log MSI properties, package locations, etc. If it's set to false, no password data will be logged, but only if writing events to Event Log is enabled.</param>
        public void InstallMsiPackage(string msiProperties, bool traceParameters)
        {
            InstallMsiPackage(msiProperties, traceParameters, MsiGuiLevel.Reduced);
        }

        /// <summary>
        /// Looks for a value starting with PASSWORD and replaces it with ****.
        /// </summary>
        /// <param name="text">String where to look for.</param>
        /// <returns>String where the password value, if any, has been hidden.</returns>
        public static string HidePassword(string text)
        {
            // Regex.Replace throws ArgumentNullException on null, so callers must pass a string,
            // possibly empty.
            string tmpString = text; 

            // Double quotes
            string pattern = "PASSWORD=[\"](?:[^\"]*)[\"]";
            // Only quoted values are replaced. Any name ending in PASSWORD matches, so
            // SVCPASSWORD="abc" becomes SVCPASSWORD="****".
            tmpString = Regex.Replace(tmpString, pattern, "PASSWORD=\"****\"", RegexOptions.IgnoreCase);

            // Single quotes
            pattern = "PASSWORD=['](?:[^']*)[']";
            tmpString = Regex.Replace(tmpString, pattern, "PASSWORD='****'", RegexOptions.IgnoreCase);

            return tmpString;
        }

        /// <summary>
        /// Starts the MSI package installation.
        /// </summary>
        /// <param name="msiProperties">MSI properties that can be passed to Msiexec.</param>
        /// <param name="traceParameters">Whether to log MSI properties, package locations, etc. If it's set to false, no password data will be logged, but only if writing events to Event Log is enabled.</param>
        /// <param name="displayOption">A MsiGuiLevel enumeration that defines, how guided should the installation be. Full interface mode is not recommended.</param>
        public void InstallMsiPackage(string msiProperties, bool traceParameters, MsiGuiLevel displayOption)
        {
            // The password may not be present as an argument
            string tempMsiProperties = MsiManager.HidePassword(msiProperties);
            // With traceParameters false, not even the masked properties reach the trace.
            if (traceParameters)
            {
                Tracer.LogEntrance(tempMsiProperties, displayOption);
            }
            else
            {
                Tracer.LogEntrance();
            }
            // msiexec is started directly from the system folder, not through the shell, with the
            // package's folder as the working directory.
            var startInfo = new ProcessStartInfo { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(_packageFile), FileName = Environment.ExpandEnvironmentVariables(@"%windir%\system32\msiexec.exe") };
            string displayArgument;
            // Maps to msiexec's /q switches for no UI, basic, reduced and full. An undefined enum
            // value throws before anything is started.
            switch (displayOption)
            {
                case MsiGuiLevel.None:
                    displayArgument = "/qn";
                    break;
                case MsiGuiLevel.Basic:
                    displayArgument = "/qb";
                    break;
                case MsiGuiLevel.Reduced:
                    displayArgument = "/qr";
                    break;
                case MsiGuiLevel.Full:
                    displayArgument = "/qf";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("displayOption");
            }

            string logOption = string.Empty;
            // The msiexec log goes next to the trace file and is named after the package. For
            // example, Setup.msi gives Setup.msi.log in the trace folder.
            if (Tracer.Enabled)
            {
                // Use default MSIEXEC logging verbosity
                string folder = Path.GetDirectoryName(Tracer.TraceFile);
                string fileName = Path.GetFileName(_packageFile) + ".log";
                string logFilePath = Path.Combine(folder, fileName);
                logOption = string.Format(@"/log ""{0}""", logFilePath);
            }
            // ALLUSERS=1 requests a per-machine install. Empty properties or an empty log option
            // leave extra spaces between the switches.
            startInfo.Arguments = string.Format(CultureInfo.InvariantCulture, @"/i ""{0}"" ALLUSERS=1 {1} {2} {3}", Path.GetFullPath(_packageFile), msiProperties, displayArgument, logOption);

            // Log the arguments string without the password, if we are told not to log parameters
            tempMsiProperties = MsiManager.HidePassword(startInfo.Arguments);
            Tracer.Log("Starting process with file name '{0}', arguments '{1}'",
                startInfo.FileName,
                traceParameters ? tempMsiProperties : tempMsiProperties.Mask());
            using (var process = new Process { StartInfo = startInfo })
            {
                process.Start();
                // Waits with no timeout, so this call blocks until msiexec exits.
                process.WaitForExit();
                int lastError = process.ExitCode;
                // Any nonzero exit code counts as failure. It is raised as a Win32Exception
                // carrying that code, so the message is the matching Windows error text.
                if (lastError != 0)
                {
                    var win32Exception = new Win32Exception(lastError);
                    Logger.LogExceptionToEventLog(win32Exception, "Error occurred when installing MSI package. Arguments = " + (traceParameters ? tempMsiProperties : tempMsiProperties.Mask()));
                    Tracer.LogExit(win32Exception);
                    throw win32Exception;
                }
            }
            Tracer.LogExit();
        }
    }
}
