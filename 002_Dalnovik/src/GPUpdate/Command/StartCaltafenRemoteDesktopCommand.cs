/*
 * Opens a Remote Desktop client session to one remote computer by starting mstsc.exe locally. The
 * Console and FullScreen switches become /console and /f, appended after /v:<computer>. The cmdlet
 * builds that string for GetProcessAction's text, and the private executor builds its own copy in
 * its constructor for InvokePinged to pass to mstsc. Both builds must change together when an
 * option is added.
 */
namespace Dalnovik.GPUpdate.Command
{
    using System.Diagnostics;
    using System.Management.Automation;
    using System.Security.Permissions;
    using Adx;
    using Diagnostics;

    [Cmdlet(VerbsLifecycle.Start, "CaltafenRemoteDesktop", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = false, SupportsUsers = false, DisplayName = "Start Remote Desktop")]
    public class StartCaltafenRemoteDesktopCommand : GPUpdateProPingableCommand
    {
        [Parameter]
        public SwitchParameter Console { get; set; }
 
        [Parameter]
        public SwitchParameter FullScreen { get; set; }

        public StartCaltafenRemoteDesktopCommand() : base("StartCaltafenRemoteDesktopCommand.log") { }

        protected override int BatchSize
        {
            get
            {
                return 1;
            }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new StartRemoteDesktopPingableCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Console, FullScreen);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            // Example: PC01 with both switches gives "StartRemoteDesktop /v:PC01 /console /f", and
            // the order is always /v, /console, /f.
            var arguments = "/v:" + computer.Name;
            if(Console)
            {
                arguments += " /console";
            }
            if(FullScreen)
            {
                arguments += " /f";
            }
            return "StartRemoteDesktop " + arguments;
        }

        private sealed class StartRemoteDesktopPingableCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string _arguments;

            public StartRemoteDesktopPingableCommandExecutor(IThreadedCmdletOutput output, ADComputer computer, bool noPing, int pingTimeout, bool passThru, bool console, bool fullscreen)
                : base(output, computer, noPing, pingTimeout, passThru)
            {
                // Uses Computer's string form, whereas GetProcessAction uses computer.Name; the
                // flags are appended in the same order as there.
                _arguments = "/v:" + Computer;

                if (console)
                    _arguments += " /console";

                if (fullscreen)
                    _arguments += " /f";
            }

            protected override string GenericErrorId
            {
                get { return "RemoteDesktop"; }   
            }

            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();
                // Process.Start returns once mstsc is launched, so success is written before any
                // connection is attempted.
                Process.Start("mstsc.exe", _arguments);
                WriteUISuccess();
                Tracer.LogExit();
            }
        }
    }
}
