/*
 * Starts a command line on each target computer through ComputerManagement.ExecuteProcessRemote
 * and turns the numeric result into a success message or a categorised computer error. The cmdlet
 * joins Command and Arguments into one command line, caches it, and gives it to a nested executor
 * per computer along with the two separate parts, which serve only to build error exceptions. The
 * executor runs after the base class's ping step, reports "Started." when the call returns zero,
 * and maps other results and thrown exceptions to error ids and categories.
 */
using System;
using System.Security.Permissions;
using System.Security;
using System.Management.Automation;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using System.Diagnostics.CodeAnalysis;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// Runs a command
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "CaltafenRemoteCommand", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Run Executable Remotely")]
    public class InvokeCaltafenRemoteCommandCommand : RemoteAdminPingableCommand
    {
        /// <summary>
        /// Cache for CommandLine; null until first read and never reset, so it keeps the Command
        /// and Arguments seen at that first read.
        /// </summary>
        string commandLine = null;

        /// <summary>
        /// Full path (UNC or drive letter+path) of command to execute
        /// </summary>
        [Parameter(Mandatory = true)]
        [AdxUI(ResourceId = "DisplayNameRemoteCommand")]
        public string Command { get; set; }

        /// <summary>
        /// Arguments to the command to execute
        /// </summary>
        [AdxUI(ResourceId = "DisplayNameRemoteArguments")]
        [Parameter]
        public string Arguments { get; set; }

        /// <summary>Constructor</summary>
        public InvokeCaltafenRemoteCommandCommand()
            : base("InvokeCaltafenRemoteCommandCommand.log")
        {
        }

        /// <summary>
        /// Joins with one space only when Arguments is non-empty, e.g. Command "C:\Tools\a.exe" and
        /// Arguments "-q" give "C:\Tools\a.exe -q"; with no arguments it is just Command.
        /// </summary>
        private string CommandLine
        {
            get
            {
                if (commandLine == null)
                {
                    commandLine = this.Command;
                    if (!string.IsNullOrEmpty(Arguments))
                    {
                        commandLine = commandLine + " " + Arguments;
                    }
                }
                return commandLine;
            }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            // Every computer receives the same cached command line; Command and Arguments ride
            // along for the not-found and invalid-parameter exceptions.
            return new InvokeRemoteCommandCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Command, Arguments, CommandLine);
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
            // Reads the same cached value the executors get, so the displayed action matches what
            // is run.
            return "InvokeRemoteCommand " + CommandLine;
        }

        private class InvokeRemoteCommandCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string command;
            private readonly string arguments;
            private readonly string commandLine;


            /// <summary>
            /// Stores the three strings unchanged; commandLine is what gets executed, command and
            /// arguments only appear in error exceptions.
            /// </summary>
            public InvokeRemoteCommandCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer, bool noPing, int pingTimeout, bool passThru, string command, string arguments, string commandLine)
                : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                this.command = command;
                this.arguments = arguments;
                this.commandLine = commandLine;
            }

            protected override string GenericErrorId
            {
                get { return "RemoteCommand"; }
            }

            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                try
                {
                    WriteUIProgress("Executing remote command...");
                    // Zero is the only success value; any other result goes through the mapping
                    // below.
                    uint returnValue = (uint)ComputerManagement.ExecuteProcessRemote(this.Computer, commandLine);
                    if (returnValue != 0)
                    {
                        // try to demystify the error code a bit.
                        string errorId;
                        Exception toThrow = null;
                        ErrorCategory errorCategory;
                        // Results 2 and 3 are reported as permission problems, 9 as a missing
                        // command and 10 as a bad argument; 8 and every unlisted value share the
                        // unknown-failure id.
                        switch (returnValue)
                        {
                            case 2:
                                errorId = "RemoteCommandAccessDenied";
                                // The exception message carries the full command line so the user
                                // sees what was refused.
                                toThrow = new UnauthorizedAccessException(commandLine);
                                errorCategory = ErrorCategory.PermissionDenied;
                                break;
                            case 3:
                                errorId = "RemoteCommandInsufficientPrivilege";
                                toThrow = new UnauthorizedAccessException(commandLine);
                                errorCategory = ErrorCategory.PermissionDenied;
                                break;
                            case 8:
                                errorId = "RemoteCommandUnknownFailure";
                                errorCategory = ErrorCategory.NotSpecified;
                                break;
                            case 9:
                                errorId = "RemoteCommandPathNotFound";
                                // Names only the command part, not its arguments.
                                toThrow = new System.IO.FileNotFoundException("Command not found: " + command);
                                errorCategory = ErrorCategory.ObjectNotFound;
                                break;
                            case 10:
                                errorId = "RemoteCommandInvalidParameter";
                                toThrow = new System.ArgumentException(arguments);
                                errorCategory = ErrorCategory.InvalidArgument;
                                break;
                            default:
                                errorId = "RemoteCommandUnknownFailure";
                                // Any result outside the listed codes lands here with one generic
                                // message.
                                toThrow = new ApplicationException("Unknown failure.");
                                errorCategory = ErrorCategory.NotSpecified;
                                break;
                        }
                        WriteComputerError(toThrow, errorId, errorCategory);

                    }
                    else
                    {
                        // Note no WriteObject or it will show up in the
                        // compliance report
                        WriteUISuccess("Started.");
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    WriteComputerError(e, "RemoteCommandAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // COM errors during the remote call are classed as the computer's resources
                    // being unavailable.
                    WriteComputerError(e, "RemoteCommandCOMError", ErrorCategory.ResourceUnavailable);
                }
                catch (System.Management.ManagementException e)
                {
                    // A ManagementException is classed as a permission problem, not as
                    // unavailability.
                    WriteComputerError(e, "RemoteCommandManagementError", ErrorCategory.PermissionDenied);
                }

                Tracer.LogExit();
            }
        }

    }
}
