/*
 * Starts a command line on each selected remote computer through
 * ComputerManagement.ExecuteProcessRemote, after the ping check. The cmdlet joins Command and
 * Arguments into one command line, builds it once and reuses it for every computer. The executor
 * treats return code 0 as "Started.", since it reports only that the process was launched, not its
 * result. Non-zero codes are turned into an error id, an exception and a category. Access, COM and
 * management exceptions thrown during the call are reported per computer and not rethrown.
 */
using System;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsLifecycle.Invoke, "CaltafenRemoteCommand", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Run Executable Remotely")]
    public class InvokeCaltafenRemoteCommandCommand : GPUpdateProPingableCommand
    {
        private string _commandLine;

        public InvokeCaltafenRemoteCommandCommand() : base("InvokeCaltafenRemoteCommandCommand.log")
        {
        }

        [Parameter(Mandatory = true)]
        [AdxPath]
        [AdxUI(ResourceId = "DisplayNameRemoteCommand")]
        public string Command
        {
            get;
            set;
        }

        [Parameter]
        [AdxUI(ResourceId = "DisplayNameRemoteArguments")]
        public string Arguments
        {
            get;
            set;
        }

        /// <summary>
        /// Built on first read and kept in _commandLine. Command "setup.exe" with Arguments "/q"
        /// gives "setup.exe /q"; with no arguments it is just "setup.exe". Later changes to either
        /// parameter are not picked up.
        /// </summary>
        private string CommandLine
        {
            get
            {
                if (_commandLine == null)
                {
                    _commandLine = Command;
                    if (!string.IsNullOrEmpty(Arguments))
                        _commandLine += " " + Arguments;
                }
                return _commandLine;
            }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return
                new InvokeRemoteCommandCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Command, Arguments,
                                                       CommandLine);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            return "InvokeRemoteCommand " + CommandLine;
        }

        #region Nested type: InvokeRemoteCommandCommandExecutor

        private sealed class
            InvokeRemoteCommandCommandExecutor : PingFirstCommandExecutor
        {
            #region Construction

            public InvokeRemoteCommandCommandExecutor(
                IThreadedCmdletOutput cmdletOutput,
                ADComputer computer,
                bool noPing,
                int pingTimeout,
                bool passThru,
                string command,
                string arguments,
                string commandLine) :
                    base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                _command = command;
                _arguments = arguments;
                _commandLine = commandLine;
            }

            #endregion

            #region Overrides

            protected override string GenericErrorId
            {
                get { return "RemoteCommand"; }
            }

            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                try
                {
                    WriteUIProgress("Executing remote command...");

                    // The remote call's result is cast to an unsigned code and checked against the
                    // cases below.
                    var retval = (uint)ComputerManagement.ExecuteProcessRemote(Computer, _commandLine);

                    if (retval == 0)
                    {
                        WriteUISuccess("Started.");
                    }
                    else
                    {
                        string errorId;
                        Exception exception = null;
                        ErrorCategory errorCategory;

                        switch (retval)
                        {
                            // Codes 2 and 3 both become UnauthorizedAccessException carrying the
                            // command line, with different error ids.
                            case 2:
                                errorId = "RemoteCommandAccessDenied";
                                exception = new UnauthorizedAccessException(_commandLine);
                                errorCategory = ErrorCategory.PermissionDenied;
                                break;
                            case 3:
                                errorId = "RemoteCommandInsufficientPrivilege";
                                exception = new UnauthorizedAccessException(_commandLine);
                                errorCategory = ErrorCategory.PermissionDenied;
                                break;
                            // Code 8 passes no exception object, only the error id and the
                            // NotSpecified category.
                            case 8:
                                errorId = "RemoteCommandUnknownFailure";
                                errorCategory = ErrorCategory.NotSpecified;
                                break;
                            case 9:
                                // Code 9 names only the command, without arguments, as the missing
                                // file.
                                errorId = "RemoteCommandPathNotFound";
                                exception = new FileNotFoundException("Command not found: " + _command);
                                errorCategory = ErrorCategory.ObjectNotFound;
                                break;
                            // Code 10 blames the arguments and puts them into the
                            // ArgumentException message.
                            case 10:
                                errorId = "RemoteCommandInvalidParameter";
                                exception = new ArgumentException(_arguments);
                                errorCategory = ErrorCategory.InvalidArgument;
                                break;
                            // Any other non-zero code is reported as an unknown failure.
                            default:
                                errorId = "RemoteCommandUnknownFailure";
                                exception = new ApplicationException("Unknown failure.");
                                errorCategory = ErrorCategory.NotSpecified;
                                break;
                        }
                        WriteComputerError(exception, errorId, errorCategory);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    WriteComputerError(ex, "RemoteCommandAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (COMException ex)
                {
                    WriteComputerError(ex, "RemoteCommandCOMError", ErrorCategory.ResourceUnavailable);
                }
                catch (ManagementException ex)
                {
                    // Management errors are filed under PermissionDenied, not a resource category.
                    WriteComputerError(ex, "RemoteCommandManagementError", ErrorCategory.PermissionDenied);
                }
                Tracer.LogExit();
            }

            #endregion
            /// <summary>
            /// Arguments alone, used in the invalid-parameter error.
            /// </summary>
            private readonly string _arguments;
            /// <summary>
            /// Command alone, used in the path-not-found error.
            /// </summary>
            private readonly string _command;
            /// <summary>
            /// Joined command line sent to the remote computer.
            /// </summary>
            private readonly string _commandLine;
        }

        #endregion
    }
}
