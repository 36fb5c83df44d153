/*
 * Shuts down remote computers. The cmdlet adds a message, a force-close switch and a warning time
 * (120 unless given) to the ping and PassThru settings from its base, and creates one executor per
 * computer. The executor's InvokePinged passes these values to ComputerManagement.ShutdownComputer
 * and reports a Win32 failure as permission denied.
 */
using System;
using System.Management.Automation;
using System.Security.Permissions;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using System.ComponentModel;

namespace Dalnovik.GPUpdate.Command
{
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Shutdown Computer")]
    [Cmdlet("Stop", "CaltafenComputer", SupportsShouldProcess = true)]
    public class StopCaltafenComputerCommand : GPUpdatePingableCommand
    {
        [Parameter(Position = 1)]
        public string Message
        {
            get;
            set;
        }

        [Parameter(Position = 2)]
        public SwitchParameter ForceCloseApplications
        {
            get;
            set;
        }

        [Parameter(Position = 3)]
        public int WarningTime
        {
            get;
            set;
        }

        public StopCaltafenComputerCommand()
            : base("StopCaltafenComputerCommand.log")
        {
            // Default warning time of 120, passed unchanged to ShutdownComputer.
            WarningTime = 120;
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            // ForceCloseApplications becomes the executor's Force flag; NoPing, PingTimeout and
            // PassThru come from the base command.
            return new StopComputerCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Message, ForceCloseApplications, WarningTime);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            return "Shutdown";
        }
    }

    internal class StopComputerCommandExecutor : PingFirstCommandExecutor
    {
        public string Message { get; set; }
        public bool Force { get; set; }
        public int WarningTime { get; set; }

        protected override string GenericErrorId
        {
            get { return "StopComputer"; }
        }

        public StopComputerCommandExecutor(IThreadedCmdletOutput output, ADComputer computer,
                                           bool noPing, int pingTimeout, bool passThru,
                                           string message, bool force, int warningTime)
            : base(output, computer, noPing, pingTimeout, passThru)
        {
            Message = message;
            Force = force;
            WarningTime = warningTime;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void InvokePinged()
        {
            Tracer.LogEntrance();
            try
            {
                WriteUIProgress("Stopping...");
                // The second argument is always false; Message, WarningTime and Force are passed
                // exactly as bound. Success is written only after the call returns.
                ComputerManagement.ShutdownComputer(Computer, false, Message, WarningTime, Force);
                WriteUISuccess();
            }
            catch (Win32Exception e)
            {
                // Only Win32Exception is caught, and it always maps to the access-denied id
                // whatever its native code; any other exception type passes through.
                WriteComputerError(e, "StopComputerAccessDenied", ErrorCategory.PermissionDenied);
            }

            Tracer.LogExit();
        }
    }
}
