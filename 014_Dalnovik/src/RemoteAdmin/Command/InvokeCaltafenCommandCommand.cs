using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Globalization;
using System.Security;
using System.Management.Automation;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// Runs a command
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "CaltafenCommand", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Run Executable" )]
    public class InvokeCaltafenCommandCommand : RemoteAdminPingableCommand
    {
        /// <summary>
        /// Full path (UNC or drive letter+path) of command to execute
        /// </summary>
        [Parameter(Mandatory = true)]
        [AdxUI( ResourceId = "DisplayNameCommand" )]
        public string Command { get; set; }

        /// <summary>
        /// Arguments to the command to execute, %1% is replaced
        /// by Computer.Name
        /// </summary>
        [AdxUI(ResourceId = "DisplayNameArguments" )]
        [Parameter]
        public string Arguments { get; set; }

        /// <summary>Constructor</summary>
        public InvokeCaltafenCommandCommand()
            : base("InvokeCaltafenCommandCommand.log")
        {
        }

        protected override int BatchSize
        {
            get { return 50; }
        }

        private string FixArguments(ADComputer computer)
        {
            return (this.Arguments == null) ? null : Arguments.Replace("%1%", computer.Name);
        }

        /// <summary>
        /// Each computer gets its own executor, with %1% in the arguments replaced by that computer's name.
        /// </summary>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new InvokeCommandCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Command, FixArguments(computer));
        }

        /// <summary>
        /// Gets a verb display string for the current process action
        /// This is the action that is performed when this command has been run
        /// it will be displayed in the UI for CaltafenAdministrator and is also used
        /// in dialogs when the user stops processing. Something like "Are you sure
        /// you want to stop processing, no actions will be done on the objects that
        /// has not been started." where 'actions' is the string that is returned by this
        /// method.
        /// </summary>
        protected override string GetProcessAction(ADComputer computer)
        {
            // The arguments may be null, which formats as empty text.
            return string.Format(CultureInfo.InvariantCulture, "InvokeCommand {0} {1}", Command, FixArguments(computer));
        }

        #region Internal class InvokeCommandCommandExecutor
        /// <summary>
        /// Starts the command as a local process on the machine running the cmdlet, once per
        /// reachable target, and reports its exit code against that target.
        /// </summary>
        private class InvokeCommandCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string command;
            private readonly string fixedUpArguments;

            /// <summary>
            /// Initializes a new instance of the <see cref="InvokeCommandCommandExecutor"/> class.
            /// </summary>
            /// <param name="cmdletOutput">The cmdlet output.</param>
            /// <param name="computer">The computer.</param>
            /// <param name="noPing">if set to <c>true</c> [no ping].</param>
            /// <param name="pingTimeout">The ping timeout.</param>
            /// <param name="passThru">if set to <c>true</c> [pass thru].</param>
            /// <param name="command">The command.</param>
            /// <param name="fixedUpArguments">The fixed up arguments.</param>
            public InvokeCommandCommandExecutor(IThreadedCmdletOutput cmdletOutput,
                                                       ADComputer computer,
                                                       bool noPing,
                                                       int pingTimeout,
                                                       bool passThru,
                                                       string command,
                                                       string fixedUpArguments)
                : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                this.command = command;
                this.fixedUpArguments = fixedUpArguments;
            }

            protected override string GenericErrorId
            {
                get
                {
                    return "ExecuteCommand";
                }
            }

            /// <summary>
            /// Invokes this instance.
            /// </summary>
            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                WriteUIProgress("Running...");
                ProcessStartInfo startInfo = new ProcessStartInfo(command, fixedUpArguments);
                // Redirecting standard error requires UseShellExecute to be false.
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                Process proc = Process.Start(startInfo);
                try
                {
                    string stdErr = proc.StandardError.ReadToEnd();
                    // Blocks this executor until the process ends. There is no timeout.
                    proc.WaitForExit();

                    // Only exit code 0 counts as success. Standard error is read before waiting and
                    // reported only for a nonzero code.
                    if (proc.ExitCode == 0)
                    {
                        WriteUISuccess(null);
                    }
                    else
                    {
                        string error = GetErrorMessage(command, proc, stdErr);
                        WriteComputerError(new ProcessExecutionException(error), "InvokeCommandErrorExitCode",
                                           System.Management.Automation.ErrorCategory.FromStdErr);
                    }
                }
                finally
                {
                    // The process is disposed even when waiting or error reporting throws.
                    if (proc != null)
                        proc.Dispose();
                }
                Tracer.LogExit();
            }

            private static string GetErrorMessage(string commandLine, Process proc, string error)
            {
                // Empty error output is left out. Example: "C:\t\a.exe failed with exit code 5".
                if (!string.IsNullOrEmpty(error))
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0} failed with exit code {1}: {2}", commandLine, proc.ExitCode, error);
                }
                return string.Format(CultureInfo.InvariantCulture, "{0} failed with exit code {1}", commandLine, proc.ExitCode);
            }
        }
        #endregion
    }
}
