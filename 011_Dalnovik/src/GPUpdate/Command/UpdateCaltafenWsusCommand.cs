/*
 * Triggers a Windows Update detection on each selected computer through a remote process call. For
 * every ADComputer, the cmdlet creates its own UpdateWsusCommandExecutor and passes on the ping
 * switches. The executor's InvokePinged parses the computer's OS version string to pick the
 * command line, runs it remotely, and reports success. Three known exception types become distinct
 * error records.
 */
using System.Management;
using System.Management.Automation;
using System.Security.Permissions;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsData.Update, "CaltafenWsus", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = true, DisplayName = "Windows Update")]
    public class UpdateCaltafenWsusCommand : GPUpdatePingableCommand
    {
        /// <summary>
        /// The same literal serves as both the process action name and the executor's generic error
        /// id, so changing it renames both.
        /// </summary>
        const string UpdateErrorId = "UpdateWsus";

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateCaltafenWsusCommand"/> class.
        /// </summary>
        public UpdateCaltafenWsusCommand() : base("UpdateCaltafenWsusCommand.log")
        {
        }

        /// <summary>
        /// Gets the command executor.
        /// </summary>
        /// <param name="computer">The computer.</param>
        /// <param name="cmdletOutput">The output.</param>
        /// <returns></returns>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            // Only the ping and pass-thru settings reach the executor; this command has no
            // parameters of its own.
            return new UpdateWsusCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru);
        }

        /// <summary>
        /// Gets the process action.
        /// </summary>
        /// <param name="computer">The computer.</param>
        /// <returns></returns>
        protected override string GetProcessAction(ADComputer computer)
        {
            return UpdateErrorId;
        }

        private sealed class UpdateWsusCommandExecutor : PingFirstCommandExecutor
        {
            protected override string GenericErrorId
            {
                get { return UpdateErrorId; }
            }

            /// <summary>
            /// Each computer has its own executor, so each one also gets its own parser instance.
            /// </summary>
            private readonly W10OperatingSystemVersionParser _parser = new W10OperatingSystemVersionParser();

            /// <summary>
            /// Initializes a new instance of the <see cref="UpdateWsusCommandExecutor"/> class.
            /// </summary>
            /// <param name="output">The output.</param>
            /// <param name="computer"></param>
            /// <param name="noPing"></param>
            /// <param name="pingTimeout"></param>
            /// <param name="passThru"></param>
            public UpdateWsusCommandExecutor(IThreadedCmdletOutput output, ADComputer computer, bool noPing, int pingTimeout, bool passThru) : base(output, computer, noPing, pingTimeout, passThru)
            {
            }

            /// <summary>
            /// Invoked when [pinged].
            /// </summary>
            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                try
                {
                    int buildNumber;

                    // When Parse returns false, no build number is trusted, and control drops to
                    // the wuauclt fallback below.
                    if (_parser.Parse(Computer.OSVersion, out buildNumber))
                    {
                        // The thresholds are checked from highest to lowest. For example, build
                        // 19041 or higher runs StartInteractiveScan, build 18363 runs
                        // ScanInstallWait, and build 16299 runs StartScan.
                        if (buildNumber >= 19041)
                        {
                            ComputerManagement.ExecuteProcessRemote(Computer, "usoclient.exe StartInteractiveScan");
                        }
                        else if (buildNumber >= 17134)
                        {
                            ComputerManagement.ExecuteProcessRemote(Computer, "usoclient.exe ScanInstallWait");
                        }
                        else
                        {
                            ComputerManagement.ExecuteProcessRemote(Computer, "usoclient.exe StartScan");
                        }
                    }
                    else
                    {
                        ComputerManagement.ExecuteProcessRemote(Computer, "wuauclt /detectnow");
                    }
                    
                    // This is reached only when the remote call returned without throwing.
                    WriteUISuccess();
                }
                catch (System.UnauthorizedAccessException e)
                {
                    // Each caught exception type maps to its own error id and category. Any other
                    // exception leaves InvokePinged uncaught and skips the exit trace below.
                    WriteComputerError(e, "UpdateWsusAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch(System.Runtime.InteropServices.COMException e)
                {
                    WriteComputerError(e, "UpdateWsusRPCServerUnavailable", ErrorCategory.ResourceUnavailable);
                }
                catch(ManagementException e)
                {
                    // A ManagementException is reported as PermissionDenied, not as a generic
                    // failure.
                    WriteComputerError(e, "UpdateWsusPolicy", ErrorCategory.PermissionDenied);
                }

                Tracer.LogExit();
            }
        }
    }

}
