/*
 * Refreshes Group Policy on remote computers. From Force the cmdlet builds three command strings:
 * one gpupdate line, plus separate machine and user secedit lines. All three go to a per-computer
 * executor, which runs the two secedit lines in order on Windows 2000 computers and the gpupdate
 * line on all others, using ComputerManagement.ExecuteProcessRemote. Unlike the license-gated
 * base, this command is always allowed to run. Access, RPC and WMI failures are written as errors
 * for the computer.
 */
using System;
using System.Globalization;
using System.Management;
using System.Management.Automation;
using System.Security.Permissions;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet("Update", "CaltafenGroupPolicy", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = true, DisplayName = "GpUpdate")]
    public class UpdateCaltafenGroupPolicyCommand : GPUpdatePingableCommand
    {
        /// <summary>
        /// Overrides the license gate: the command is always allowed outside ADX, and
        /// CheckIsAllowedToRun always succeeds with an empty reason.
        /// </summary>
        public override bool IsAllowedToRunOutsideAdx
        {
            get { return true; }
        }

        public override bool CheckIsAllowedToRun(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        [Parameter(Position = 1)]
        public SwitchParameter Force
        {
            get;
            set;
        }

        /// <summary>
        /// Force adds /force, and both forms pass /wait:0.
        /// </summary>
        private string CommandLine
        {
            get
            {
                if (Force)
                {
                    return "gpupdate.exe /force /wait:0";
                }
                else
                {
                    return "gpupdate /wait:0";
                }
            }
        }

        /// <summary>
        /// Used only for Windows 2000 computers, after the machine line; Force adds /enforce.
        /// </summary>
        private string CommandLineUser
        {
            get
            {
                if (Force)
                {
                    return "secedit.exe /refreshpolicy user_policy /enforce";
                }
                else
                {
                    return "secedit.exe /refreshpolicy user_policy";
                }
            }
        }

        /// <summary>
        /// Machine-policy counterpart of CommandLineUser; Force adds /enforce here as well.
        /// </summary>
        private string CommandLineMachine
        {
            get
            {
                if (Force)
                {
                    return "secedit.exe /refreshpolicy machine_policy /enforce";
                }
                else
                {
                    return "secedit.exe /refreshpolicy machine_policy";
                }
            }
        }

        public UpdateCaltafenGroupPolicyCommand()
            : base("UpdateCaltafenGroupPolicyCommand.log")
        {
        }

        /// <summary>
        /// All three lines are passed, so the executor can choose per computer; the strings already
        /// reflect Force as bound when the executor is created.
        /// </summary>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new GPUpdateCommandExecutor(cmdletOutput,
                                               computer,
                                               NoPing,
                                               PingTimeout,
                                               PassThru,
                                               Force,
                                               CommandLineUser,
                                               CommandLineMachine, CommandLine);
        }

        /// <summary>
        /// Makes the same Windows 2000 check as RunGpUpdate, so the action text names the commands
        /// that will actually run on that computer.
        /// </summary>
        protected override string GetProcessAction(ADComputer computer)
        {
            if (ComputerManagement.ComputerIsWindows2000(computer))
            {

                return string.Format(CultureInfo.InvariantCulture, "UpdateGroupPolicy ({0}; {1})",
                                     CommandLineMachine, CommandLineUser);
            }

            return string.Format(CultureInfo.InvariantCulture, "UpdateGroupPolicy ({0})", CommandLine);
        }

        internal class GPUpdateCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string _commandLineCommon;
            private readonly string _commandLineMachine;
            private readonly string _commandLineUser;

            public bool Force { get; set; }

            protected override string GenericErrorId
            {
                get { return "UpdateGroupPolicy"; }
            }

            public GPUpdateCommandExecutor(IThreadedCmdletOutput output, ADComputer computer, bool noPing, int pingTimeout, bool passThru, bool force, string cmdLineUser, string cmdLineMachine, string cmdLineCommon)
                : base(output, computer, noPing, pingTimeout, passThru)
            {
                _commandLineUser = cmdLineUser;
                _commandLineMachine = cmdLineMachine;
                _commandLineCommon = cmdLineCommon;
                Force = force;
            }

            /// <summary>
            /// UnauthorizedAccessException and ManagementException are both written as permission
            /// denied, and COMException as an unavailable resource; other exception types are not
            /// caught here.
            /// </summary>
            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();
                try
                {
                    RunGpUpdate(Computer, Force);
                    WriteUISuccess();

                }
                catch (UnauthorizedAccessException e)
                {
                    WriteComputerError(e, "UpdateGroupPolicyAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (COMException e)
                {
                    WriteComputerError(e, "UpdateGroupPolicyRPCServerUnavailable", ErrorCategory.ResourceUnavailable);
                }
                catch (ManagementException e)
                {
                    WriteComputerError(e, "UpdateGroupPolicy", ErrorCategory.PermissionDenied);
                }

                Tracer.LogExit();
            }

            public void RunGpUpdate(ADComputer computer, bool forceUpdate)
            {
                Tracer.LogEntrance(computer, forceUpdate);

                // Machine policy is refreshed before user policy; if the first remote run throws,
                // the user line does not run and the failure reaches InvokePinged's handlers.
                if (ComputerManagement.ComputerIsWindows2000(computer))
                {
                    Tracer.Log("This is a Windows 2000 box that is updated");
                    WriteUIProgress("Updating Group Policy for computer...");
                    ComputerManagement.ExecuteProcessRemote(computer, _commandLineMachine);

                    WriteUIProgress("Updating Group Policy for user...");
                    ComputerManagement.ExecuteProcessRemote(computer, _commandLineUser);
                }
                else
                {
                    Tracer.Log("This is a non-Windows 2000 box that is updated");
                    WriteUIProgress("Updating Group Policy...");
                    ComputerManagement.ExecuteProcessRemote(computer, _commandLineCommon);
                }

                Tracer.LogExit();
            }
        }
    }
}
