/*
 * Ping cmdlet for the selected computers, passing a timeout in milliseconds to
 * PingCommandExecuter. It derives from the non-pinging base because the ping is itself the action.
 * The constructor sets the timeout to 2000 ms so it applies when the parameter is not given.
 */
using System.ComponentModel;
using System.Management.Automation;
using Dalnovik.Adx;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsDiagnostic.Ping, "CaltafenComputer", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Ping")]
    public class PingCaltafenComputer : GPUpdateProCommand
    {
        private const int DefaultTimeout = 2000;

        [Parameter]
        [AdxUI(ResourceId = "DisplayNamePingBeforeExecuteTimeout")]
        public int Timeout { get; set; }

        protected override int BatchSize
        {
            // Up to 200 computers are handed out per batch.
            get { return 200; }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new PingCommandExecuter(cmdletOutput, computer, Timeout);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            return "Ping";
        }

        public PingCaltafenComputer() : base("StartCaltafenExplorerCommand.log")
        {
            // Set before parameter binding, so a Timeout given on the command line overrides it.
            Timeout = DefaultTimeout;
        }
    }
}
