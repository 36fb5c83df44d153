/*
 * Shows a text message on each selected computer by starting a console messaging program there
 * through ComputerManagement.ExecuteProcessRemote, after the ping check. The executor's
 * constructor escapes double quotes and picks the command line once, by whether the target is
 * Windows 2000. Windows 2000 uses net send to the computer's name, and any other system uses msg
 * to all sessions with the display timeout. A non-zero return code, a stopped Messenger service on
 * Windows 2000, or COM and access failures are reported as errors for that computer.
 */
using System;
using System.Globalization;
using System.Management;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.GPUpdate.Command
{
    [Cmdlet(VerbsCommunications.Send, "CaltafenMessage", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Send Message")]
    public class SendMessageCommand : GPUpdateProPingableCommand
    {
        /// <summary>
        /// Display time passed to msg.exe /TIME, which counts in seconds; defaults to 600.
        /// </summary>
        private int _messageTimeout = 600;

        public SendMessageCommand() : base("SendMessageCommand.log")
        {
        }

        [Parameter(Mandatory = true, ParameterSetName = "Message", Position = 1)]
        public string Message
        { get; set; }

        [Parameter(Mandatory = false, Position = 2)]
        [ValidateRange(0, Int32.MaxValue)]
        public int MessageTimeout
        {
            get { return _messageTimeout; }
            set { _messageTimeout = value; }
        } 
        
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            return new
                SendMessageCommandExecutor(cmdletOutput, computer, NoPing, PingTimeout, MessageTimeout, PassThru, Message);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            return "SendMessage " + Message;
        }

        #region Nested type: SendMessageCommandExecutor

        private sealed class
            SendMessageCommandExecutor : PingFirstCommandExecutor
        {
            private readonly string _commandLine;

            #region Accessors

            private string Message { get; set; }

            #endregion

            public SendMessageCommandExecutor(
                IThreadedCmdletOutput cmdletOutput,
                ADComputer computer,
                bool noPing,
                int pingTimeout,
                int messageTimeout,
                bool passThru,
                string message) :
                    base(cmdletOutput, computer, noPing, pingTimeout, passThru)
            {
                Tracer.LogEntrance(cmdletOutput, computer, noPing, pingTimeout, messageTimeout, passThru, message);

                // Each double quote becomes backslash plus quote: He said "hi" becomes He said
                // \"hi\".
                Message = message.Replace("\"", "\\\"");

                if (ComputerManagement.ComputerIsWindows2000(computer))
                {
                    Tracer.Log("Target is a Windows 2000 computer");
                    // The Windows 2000 form addresses the computer by name and ignores
                    // messageTimeout.
                    _commandLine = string.Format(CultureInfo.InvariantCulture, "net.exe send {0} {1}", computer.Name, Message);
                }
                else
                {
                    Tracer.Log("Target is a non-Windows 2000 computer");
                    _commandLine =
                        string.Format(CultureInfo.InvariantCulture, "msg.exe /TIME:{0} * {1}", messageTimeout, Message);
                }
                Tracer.LogExit();
            }

            #region Overrides

            protected override string GenericErrorId
            {
                get { return "SendMessage"; }
            }

            protected override void InvokePinged()
            {
                Tracer.LogEntrance();

                try
                {
                    uint retval = SendMessage(Computer, Message);

                    // A non-zero code is thrown as a ManagementException whose message is the
                    // code. The catch below reports it as "Send message" with the OperationStopped
                    // category.
                    if (retval != 0)
                    {
                        throw new ManagementException(string.Format(CultureInfo.InvariantCulture, "{0}", retval));
                    }
                    WriteUISuccess(null);
                }
                catch (UnauthorizedAccessException ex)
                {
                    WriteComputerError(ex, "SendmessageAccessDenied", ErrorCategory.PermissionDenied);
                }
                catch (ManagementException ex)
                {
                    WriteComputerError(ex, "Send message", ErrorCategory.OperationStopped);
                }
                catch (COMException ex)
                {
                    WriteComputerError(ex, "SendMessageRpcUnavailable", ErrorCategory.ResourceUnavailable);
                }

                Tracer.LogExit();
            }

            #endregion

            private uint SendMessage(ADComputer computer, string message)
            {
                Tracer.LogEntrance(computer, message);
                Tracer.Log(_commandLine);

                // On Windows 2000, net send needs the Messenger service running, so a stopped
                // service is reported before anything is launched.
                if (ComputerManagement.ComputerIsWindows2000(computer) &&
                    !ComputerManagement.IsServiceStarted(computer, "Messenger"))
                {
                    throw new ManagementException(string.Format(CultureInfo.InvariantCulture, "The {0} service is not started", "Messenger"));
                }

                WriteUIProgress("Sending message...");

                // Runs the command line built in the constructor; the message argument is only
                // written to the trace.
                var returnValue = ComputerManagement.ExecuteProcessRemote(computer, _commandLine);

                Tracer.LogExit(returnValue);
                return (uint)returnValue;
            }
        }

        #endregion
    }
}
