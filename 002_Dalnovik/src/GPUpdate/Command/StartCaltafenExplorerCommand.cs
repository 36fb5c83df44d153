/*
 * Opens Windows Explorer on a remote computer's administrative drive share, such as \\PC01\C$. The
 * DriveLetter parameter defaults to C, and the cmdlet passes it to a private executor that builds
 * the UNC path once in its constructor. InvokePinged first lists the share to prove it can be
 * reached and read. It then starts explorer.exe on the share, writes success and, with PassThru,
 * emits the computer. Access and I/O failures are written as per-computer errors instead of
 * escaping as exceptions.
 */
namespace Dalnovik.GPUpdate.Command
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Management.Automation;
    using System.Security.Permissions;
    using Adx;
    using Diagnostics;

    [Cmdlet(VerbsLifecycle.Start, "CaltafenExplorer", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = false, SupportsUsers = false, DisplayName = "Start Explorer")]
    public class StartCaltafenExplorerCommand : GPUpdateProPingableCommand
    {
        [Parameter(Position = 1)]
        public string DriveLetter { get; set; }
        
        public StartCaltafenExplorerCommand() : base("StartCaltafenExplorerCommand.log")
        {
            // Default drive; a value bound to the Position 1 parameter replaces it after
            // construction.
            DriveLetter = "C";
        }

        protected override int BatchSize
        {
            get
            {
                return 1;
            }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new StartExplorerCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, DriveLetter);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            // Example: computer PC01 with DriveLetter D gives "StartExplorer on \\PC01\D$".
            return String.Format(CultureInfo.InvariantCulture, "StartExplorer on \\\\{0}\\{1}$", computer.Name, DriveLetter);
        }

        private sealed class StartExplorerCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string _directory;

            public StartExplorerCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer, bool noPing, int pingTimeout, bool passThru, string driveLetter)
                : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                DriveLetter = driveLetter;
                // Formats Computer through its string form, whereas GetProcessAction uses
                // computer.Name; when that string form is PC01 and the drive is C, the path is
                // \\PC01\C$.
                _directory = String.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}$", Computer, DriveLetter);
            }

            private string DriveLetter
            {
                get;
                set;
            }

            protected override string GenericErrorId
            {
                get { return "StartExplorer"; }
            }

            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance(Computer);
                try
                {
                    // The result is discarded because the search is only a probe: an unreachable
                    // share or missing rights throw here, before Explorer is launched.
                    Directory.GetFiles(_directory, "file.dummy", SearchOption.TopDirectoryOnly);
                    Process.Start("explorer.exe", _directory);
                    WriteUISuccess();
                    if (PassThru)
                    {
                        // PassThru puts the computer on the pipeline only after the launch has
                        // succeeded.
                        WriteObject(Computer.AsPSObject());
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    WriteComputerError(ex, "AccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (IOException ex)
                {
                    // Also catches subclasses of IOException, such as DirectoryNotFoundException
                    // for an absent share, and reports them all as DirectoryNotFound.
                    WriteComputerError(ex, "DirectoryNotFound", ErrorCategory.InvalidArgument);
                }
                Tracer.LogExit();
            }
        }
    }
}
