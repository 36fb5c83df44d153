/*
 * Starts a Remote Assistance offer from the local machine to one remote computer. The cmdlet picks
 * the tool from the local OS major version. Versions 6 and later use msra.exe with /offerra, and
 * earlier versions use the Help Center's helpctr.exe with an unsolicited-offer URL. The same flag
 * drives both GetProcessAction's text and the executor's choice in InvokePinged, so the two agree.
 * On the msra path, a missing executable becomes a per-computer error and nothing is launched.
 */
namespace Dalnovik.GPUpdate.Command
{
    using System.Management.Automation;
    using System.Security.Permissions;
    using Adx;
    using Dalnovik.Diagnostics;
    using System.Diagnostics;
    using System.IO;
    using System;

    [Cmdlet(VerbsLifecycle.Start, "CaltafenRemoteAssistance", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = false, SupportsUsers = false, DisplayName = "Start Remote Assistance")]
    public class StartCaltafenRemoteAssistanceCommand : GPUpdateProPingableCommand
    {
        public StartCaltafenRemoteAssistanceCommand() : base("StartCaltafenRemoteAssistanceCommand.log") { }

        protected override int BatchSize
        {
            get
            {
                return 1;
            }
        }

        
        protected override string GetProcessAction(ADComputer computer)
        {
            if (!IsVistaOrNewer)
            {
                return "StartRemoteAssistance (helpctr.exe)";
            }
            return "StartRemoteAssistance (msra.exe)";
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new StartRemoteAssistanceCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, IsVistaOrNewer);
        }

        /// <summary>
        /// Reads the local machine, not the target. XP reports 5.1 and takes the legacy path, while
        /// Vista reports 6.0, so anything above 5 counts as newer.
        /// </summary>
        private static bool IsVistaOrNewer
        {
            get
            {
                return (Environment.OSVersion.Version.Major > 5);
            }
        }

        private sealed class StartRemoteAssistanceCommandExecutor : PingFirstCommandExecutor
        {
            /// <summary>
            /// Copy of IsVistaOrNewer, taken when the cmdlet creates the executor; it selects the
            /// launcher in InvokePinged.
            /// </summary>
            private readonly bool _isVistaOrNewer;

            public StartRemoteAssistanceCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer, bool noPing, int pingTimeout, bool passThru, bool isVistaOrNewer)
                : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                _isVistaOrNewer = isVistaOrNewer;
            }

            protected override string GenericErrorId
            {
                get { return "RemoteAssitance"; }
            }

            protected override void InvokePinged()
            {
                Tracer.LogEntrance(Computer);
                if (_isVistaOrNewer)
                {
                    StartRemoteAssistance();
                }
                else
                {
                    StartLegacyRemoteAssistance();
                }
                Tracer.LogExit();
            }

            private void StartRemoteAssistance()
            {
                Tracer.LogEntrance();
                // Example: for a computer whose string form is PC01, the arguments read "/offerra
                // PC01".
                string arguments = "/offerra " + Computer;
                // %systemroot% is expanded first; with C:\Windows it yields
                // C:\Windows\system32\msra.exe, which File.Exists then checks.
                string file = Environment.ExpandEnvironmentVariables(@"%systemroot%\system32\msra.exe");
                if (!File.Exists(file))
                {
                    var fileNotFoundException = new FileNotFoundException("Unable to start remote assistant. Could not find file " + file);
                    WriteComputerError(fileNotFoundException, "RemoteAssistanceMissingFile", ErrorCategory.ResourceUnavailable);
                    // Leaves without launching or writing success, so the error above is this
                    // computer's only result.
                    return;
                }
                Process.Start(file, arguments);
                WriteUISuccess();
                Tracer.LogExit();
            }

            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            private void StartLegacyRemoteAssistance()
            {
                Tracer.LogEntrance();
                string helpctrLocation = Environment.ExpandEnvironmentVariables(@"%systemroot%\PCHealth\HelpCtr\Binaries\helpctr.exe");
                // Help Center command line that opens the Remote Assistance unsolicited-offer page
                // hidden and hands the target computer to it through -ExtraArgument.
                string arguments = @"-FromStartHelp -hidden -url " +
                                    @"hcp://CN=Microsoft%20Corporation,L=Redmond,S=Washington,C=US/Remote%20Assistance/Escalation/unsolicited/CaltaFen.htm " +
                                    "-ExtraArgument " + Computer;
                Process.Start(helpctrLocation, arguments);
                WriteUISuccess();
                Tracer.LogExit();
            }
        }
    }
}
