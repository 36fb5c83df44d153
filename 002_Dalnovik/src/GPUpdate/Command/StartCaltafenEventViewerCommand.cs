/*
 * Opens the Event Viewer console on the local machine, aimed at one remote computer. The cmdlet
 * creates one EventLogCommandExecutor per computer passed to GetCommandExecutor, and that
 * executor's InvokePinged override launches eventvwr.exe with the computer name as its only
 * argument before reporting success.
 */
namespace Dalnovik.GPUpdate.Command
{
    using System.Diagnostics;
    using System.Management.Automation;
    using Adx;
    using Diagnostics;

    [Cmdlet(VerbsLifecycle.Start, "CaltafenEventViewer", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = false, SupportsUsers = false, DisplayName = "Start Event Viewer")]
    public class StartCaltafenEventViewerCommand : GPUpdateProPingableCommand
    {
        public StartCaltafenEventViewerCommand() : base("StartCaltafenEventViewerCommand.log") { }

        protected override int BatchSize
        {
            get
            {
                // Returns 1, the batch size that every Start command in these files uses.
                return 1;
            }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new EventLogCommandExecutor(cmdletOutput, computer, this.NoPing, this.PingTimeout, this.PassThru);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            return "StartEventViewer";
        }
    }

    class EventLogCommandExecutor : PingFirstCommandExecutor
    {
        public EventLogCommandExecutor(IThreadedCmdletOutput output, ADComputer computer, SwitchParameter noPing, int pingTimeout, SwitchParameter passThru)
            : base(output, computer, noPing, pingTimeout, passThru)
        { }

        protected override string GenericErrorId
        {
            get { return "EventLog"; }
        }

        protected override void InvokePinged()
        {
            Tracer.LogEntrance();
            // Process.Start returns as soon as the viewer is launched, so the success written next
            // means the console started, not that the remote log was opened.
            Process.Start("eventvwr.exe", Computer.Name);
            WriteUISuccess();
            Tracer.LogExit();
        }
    }
}
