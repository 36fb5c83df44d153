using System;
using System.Management;
using System.Management.Automation;
using System.Security.Permissions;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// <para>Sends a message to a computer</para>
    /// </summary>
    [Cmdlet( "Send", "CaltafenMessage",  SupportsShouldProcess=true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Send Message")]
    public class SendMessageCommand : RemoteAdminPingableCommand
    {
        /// <summary>
        /// <para>The message to send</para>
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Message", Position = 1)]
        public string Message { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public SendMessageCommand()
            : base("SendMessageCommand.log")
        {
        }

        /// <summary>
        /// Gets an command executor for this adx powershell command.
        /// </summary>
        /// <param name="computer">The computer.</param>
        /// <param name="cmdletOutput">The cmdlet output.</param>
        /// <returns></returns>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new SendMessageCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, PassThru, Message);
        }


        /// <summary>
        /// Gets the process action.
        /// This is the action that is performed when this command has been run
        /// it will be displayed in the UI for CaltafenAdministrator and is also used
        /// in dialogs when the user stops processing. Something like "Are you sure
        /// you want to stop processing, no actions will be done on the objects that
        /// has not been started." where 'actions' is the string that is returned by this
        /// method.
        /// </summary>
        protected override string GetProcessAction(ADComputer computer)
        {
            return "SendMessage " + Message;
        }

        /// <summary>
        /// Shows the popup by starting a command line on the target. The line is built once in the
        /// constructor and reused on invoke.
        /// </summary>
        private class SendMessageCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string commandLine;
            public string Message { get; set; }

            public SendMessageCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer, bool noPing, int pingTimeout, bool passThru, string message)
                : base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                // Double quotes are backslash-escaped before the text is placed into the command
                // line.
                this.Message = message.Replace("\"", "\\\"");

                // Windows 2000 targets use net send addressed to the computer's name. Other
                // targets use msg.exe with * to reach all sessions.
                if (ComputerManagement.ComputerIsWindows2000(computer))
                {
                    Tracer.Log("Target is a Windows 2000 computer");
                    commandLine = String.Format(System.Globalization.CultureInfo.InvariantCulture, "net.exe send {0} {1}", computer.Name, Message);
                }
                else
                {
                    Tracer.Log("Target is a non-Windows 2000 computer");
                    commandLine = String.Format(System.Globalization.CultureInfo.InvariantCulture, "msg.exe * {0}", Message);
                }
            }

            protected override string GenericErrorId
            {
                get { return "SendMessage"; }
            }


            #region Methods
            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                try
                {

                    uint result = SendMessage(this.Computer, this.Message);
                    // A nonzero result becomes a ManagementException whose message is the code.
                    // The catch below reports it as OperationStopped.
                    if (result != 0)
                        throw new ManagementException(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", result));

                    WriteUISuccess(null);
                }
                catch (UnauthorizedAccessException e)
                {
                    WriteComputerError(e, "SendmessageAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (ManagementException e)
                {
                    WriteComputerError(e, "Send message", ErrorCategory.OperationStopped);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    WriteComputerError(e, "SendMessageRpcUnavailable", ErrorCategory.ResourceUnavailable);
                }

                Tracer.LogExit();
            }

            private uint SendMessage(ADComputer computer, string message)
            {
                Tracer.LogEntrance(computer, message);

                Tracer.Log(commandLine);

                // net send on Windows 2000 needs the Messenger service. Checking first fails with
                // a readable message instead of a bare return code.
                if (ComputerManagement.ComputerIsWindows2000(computer))
                {
                    string serviceName = "Messenger";
                    if (!ComputerManagement.IsServiceStarted(computer, serviceName))
                    {
                        throw new ManagementException(String.Format(System.Globalization.CultureInfo.InvariantCulture, "The {0} service is not started", serviceName));
                    }
                }
                WriteUIProgress("Sending message...");
                object result = ComputerManagement.ExecuteProcessRemote(computer, commandLine);

                Tracer.LogExit(result);

                // The cast requires ExecuteProcessRemote to return a boxed uint.
                return (uint)result;
            }
            #endregion
        }
    }
}
