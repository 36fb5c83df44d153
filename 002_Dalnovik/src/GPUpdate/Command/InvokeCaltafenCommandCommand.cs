/*
 * Runs an executable on the local machine once for each selected computer, after the ping check.
 * The cmdlet replaces every "%1%" in the arguments with that computer's name. It hands the command
 * and expanded arguments to an executor that starts the process without the shell and waits for it
 * to finish. A zero exit code counts as success. Any other code is reported as a
 * ProcessExecutionException carrying the code and the process's standard error text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management.Automation;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsLifecycle.Invoke, "CaltafenCommand", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Run Executable")]
    public class InvokeCaltafenCommandCommand : GPUpdateProPingableCommand
    {
        public InvokeCaltafenCommandCommand() : base("InvokeCaltafenCommandCommand.log")
        {
        }

        protected override int BatchSize
        {
            // Computers are handed out 50 at a time.
            get { return 50; }
        }

        [Parameter(Mandatory = true)]
        [AdxPath]
        [AdxUI(ResourceId = "DisplayNameCommand")]
        public string Command
        { get; set; }

        [Parameter]
        [AdxUI(ResourceId = "DisplayNameArguments")]
        public string Arguments
        { get; set; }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return
                new InvokeCommandCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Command,
                                                 ExpandArgumentPlaceHolder(computer));
        }

        private string ExpandArgumentPlaceHolder(ADComputer computer)
        {
            // Null or empty arguments are passed through unchanged, so no Replace is attempted on
            // null.
            if (string.IsNullOrEmpty(Arguments))
                return Arguments;

            // Replace is ordinal and case-sensitive. Arguments "/c copy x \\%1%\share" for
            // computer PC01 become "/c copy x \\PC01\share".
            return Arguments.Replace("%1%", computer.Name);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            // Uses the same expansion as the executor, so the action text matches what will run.
            return string.Format(CultureInfo.InvariantCulture, "InvokeCommand {0} {1}",
                                 Command, ExpandArgumentPlaceHolder(computer));
        }

        #region Nested type: InvokeCommandCommandExecutor

        private sealed class
            InvokeCommandCommandExecutor : PingFirstCommandExecutor
        {
            public InvokeCommandCommandExecutor(
                IThreadedCmdletOutput cmdletOutput,
                ADComputer computer,
                bool noPing,
                int pingTimeout,
                bool passThru,
                string command,
                string fixedUpArguments) : base(
                    cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                _command = command;
                _fixedUpArguments = fixedUpArguments;
            }

            #region Overrides

            protected override string GenericErrorId
            {
                get { return "ExecuteCommand"; }
            }

            [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                WriteUIProgress("Running...");

                // UseShellExecute must be false for RedirectStandardError to work. Standard error
                // is read before waiting, so a full pipe cannot block the program, and it is
                // reported only when the exit code is non-zero.
                using (Process proc = Process.Start(new ProcessStartInfo(_command, _fixedUpArguments)
                                                        {
                                                            RedirectStandardError = true, 
                                                            UseShellExecute = false
                                                        }))
                {
                    string error = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    // Only the exit code decides success; standard error output with exit code 0
                    // is ignored.
                    if (proc.ExitCode == 0)
                    {
                        WriteUISuccess(null);
                    }
                    else
                    {
                        // Get error message, if produced:
                        string errorMessage = GetErrorMessage(_command, proc, error);
                        WriteComputerError(new ProcessExecutionException(errorMessage), "InvokeCommandErrorExitCode", ErrorCategory.FromStdErr);
                    }
                }
                
                Tracer.LogExit();
            }

            /// <summary>
            /// Standard error is included only when it is non-empty. Command "tool.exe", exit code
            /// 3 and error "bad" give "tool.exe failed with exit code 3: bad". The arguments are
            /// not part of the message.
            /// </summary>
            private static string GetErrorMessage(string commandLine, Process proc, string error)
            {
                if (!string.IsNullOrEmpty(error))
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0} failed with exit code {1}: {2}",
                                         commandLine, proc.ExitCode, error);
                }

                return string.Format(CultureInfo.InvariantCulture, "{0} failed with exit code {1}",
                                     commandLine, proc.ExitCode);
            }

            #endregion

            /// <summary>
            /// Program path, started without the shell.
            /// </summary>
            private readonly string _command;
            /// <summary>
            /// Arguments with "%1%" already replaced by this computer's name.
            /// </summary>
            private readonly string _fixedUpArguments;
        }
        #endregion
    }
}
