using System.ComponentModel;
using System.Management.Automation;
using System.Security.Permissions;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsLifecycle.Restart, "CaltafenComputer", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Restart Computer")]
    public class RestartCaltafenComputerCommand : GPUpdatePingableCommand
    {
        /// <summary>
        /// The default warning is 120 seconds unless WarningTime is set. Negative values are passed
        /// on unchecked.
        /// </summary>
        private int _warningTime = 120;

        /// <summary>
        /// Message to display asking user to save their data before shutting down
        /// </summary>
        /// <value>The display message.</value>
        [Parameter(Position = 1)]
        [AdxUI(ResourceId = "DisplayNameMessage")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the force close applications.
        /// </summary>
        /// <value>The force close applications.</value>
        [AdxUI(ResourceId = "DisplayNameForceCloseApplications")]
        [Parameter(Position = 2)]
        public SwitchParameter ForceCloseApplications { get; set; }

        /// <summary>
        /// Provides a waring time (in seconds) to display the displayMessage before shutdown.
        /// </summary>
        /// <value>The warning time.</value>
        [Parameter(Position = 3)]
        [AdxUI(ResourceId = "DisplayNameWarningTime")]
        public int WarningTime
        {
            get { return _warningTime; }
            set { _warningTime = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestartCaltafenComputerCommand"/> class.
        /// </summary>
        public RestartCaltafenComputerCommand()
            : base("RestartCaltafenComputerCommand.log")
        {
        }

        /// <summary>
        /// Gets the command executor.
        /// </summary>
        /// <param name="computer">The computer.</param>
        /// <param name="cmdletOutput">The output.</param>
        /// <returns></returns>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            // Message, force and warning time are copied into the executor when it is created, so
            // later parameter changes do not affect it.
            return new RestartComputerCommandExecuter(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Message, ForceCloseApplications, WarningTime);
        }

        /// <summary>
        /// Gets the process action.
        /// </summary>
        /// <param name="computer">The computer.</param>
        /// <returns></returns>
        protected override string GetProcessAction(ADComputer computer)
        {
            return "Restart";
        }

        private sealed class RestartComputerCommandExecuter : PingFirstCommandExecutor
        {
            private readonly SwitchParameter _force;
            private readonly string _message;
            private readonly int _warningTime;

            /// <summary>
            /// Initializes a new instance of the <see cref="RestartComputerCommandExecuter"/> class.
            /// </summary>
            /// <param name="output">The output.</param>
            /// <param name="computer">The computer.</param>
            /// <param name="noPing">The no ping.</param>
            /// <param name="pingTimeout">The ping timeout.</param>
            /// <param name="thru">The thru.</param>
            /// <param name="message">The display message.</param>
            /// <param name="force">if set to <c>true</c> [force].</param>
            /// <param name="warningTime">The warning time.</param>
            public RestartComputerCommandExecuter(IThreadedCmdletOutput output, ADComputer computer, SwitchParameter noPing, int pingTimeout, SwitchParameter thru, string message, SwitchParameter force, int warningTime)
                : base(output, computer, noPing, pingTimeout, thru)
            {
                _message = message;
                _force = force;
                _warningTime = warningTime;
            }

            protected override string GenericErrorId
            {
                get { return "RestartComputer"; }
            }

            /// <summary>
            /// Invoked when [pinged].
            /// </summary>
            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();
                try
                {
                    // Progress is written before the call, because the shutdown request may block
                    // until the remote side answers.
                    WriteUIProgress("Restarting...");

                    // The second argument asks for a restart rather than a plain shutdown, with
                    // the user shown the message for the warning time.
                    ComputerManagement.ShutdownComputer(Computer, true, _message, _warningTime, _force);
                    WriteUISuccess();
                }
                catch (Win32Exception e)
                {
                    //Error: Access is denied. Error
                    WriteComputerError(e, "RestartComputerAccessDenied", ErrorCategory.PermissionDenied);
                }

                Tracer.LogExit();
            }
        }
    }
}
