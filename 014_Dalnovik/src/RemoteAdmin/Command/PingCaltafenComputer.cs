/*
 * Pings each target computer and, on a reply, attaches the round-trip time and address to the
 * computer object and writes it to the pipeline. The cmdlet only supplies a timeout and a batch
 * size; a PingCommandExecuter per computer does the send and turns each failure, whether a
 * non-success status or a thrown exception, into a computer error.
 */
using System;
using System.Globalization;
using System.Management.Automation;

using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.RemoteAdmin.Command
{
    [Cmdlet(VerbsDiagnostic.Ping, "CaltafenComputer", SupportsShouldProcess = true)]
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, DisplayName = "Ping")]
    public class PingCaltafenComputer : RemoteAdminCommand
    {
        /// <summary>
        /// Milliseconds; set in the constructor so an omitted Timeout still waits two seconds.
        /// </summary>
        private const int DefaultTimeout = 2000;

        /// <summary>
        /// GpUpdate Specific: The time in milliseconds, to wait for a ping response before timing out.
        /// This parameter is ignored if the parameter 'NoPing' is placed on the Cmdlet
        /// </summary>
        [AdxUI(ResourceId = "DisplayNamePingBeforeExecuteTimeout")]
        [Parameter]
        public int Timeout { get; set; }


        

        protected override int BatchSize
        {
            // Ping uses a larger batch than Invoke-CaltafenCommand, which uses 50.
            get { return 200; }
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            // This cmdlet derives from RemoteAdminCommand rather than the pingable base, so there
            // is no separate ping-first step; Timeout goes straight to the executor.
            return new PingCommandExecuter(cmdletOutput, computer, Timeout);
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            return "Ping";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PingCaltafenComputer"/> class.
        /// </summary>
        public PingCaltafenComputer() : base("StartCaltafenExplorerCommand.log")
        {
            Timeout = DefaultTimeout;
        }
    }

    /// <summary>
    /// Overrides Invoke directly rather than InvokePinged, because the ping is the whole job.
    /// </summary>
    internal class PingCommandExecuter : CommandExecutor
    {
        private readonly int timeout;

        public PingCommandExecuter(IThreadedCmdletOutput output, ADComputer computer, int timeout)
            : base(output, computer)
        {
            this.timeout = timeout;
        }

        protected override string GenericErrorId
        {
            get { return "Ping"; }
        }

        protected override void Invoke()
        {
            try
            {
                System.Net.NetworkInformation.Ping ping =
                    new System.Net.NetworkInformation.Ping();

                // Prefers the DNS name and falls back to the short name when DnsName is null or
                // empty.
                string target = string.IsNullOrEmpty(Computer.DnsName) ? Computer.Name : Computer.DnsName;

                // Send waits up to timeout milliseconds; a timeout comes back as a non-success
                // status, not as an exception.
                System.Net.NetworkInformation.PingReply reply =
                ping.Send(target, timeout);

                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    Computer.AddProperty("RoundTripTime", reply.RoundtripTime);
                    Computer.AddProperty("Address", reply.Address);
                    WriteUISuccess(string.Format(CultureInfo.InvariantCulture, "{0} ms", reply.RoundtripTime));

                    // Only successful replies are written as objects; failures produce errors and
                    // no output object.
                    WriteObject(Computer.AsPSObject());
                }
                else
                {
                    PingComputerException exception = new PingComputerException(reply.GetErrorMessage());
                    WriteComputerError(exception, "Ping", ErrorCategory.ResourceUnavailable);
                    Tracer.LogExit(exception);
                }
            }
            catch (System.Net.NetworkInformation.PingException e)
            {
                // GetBaseException unwraps to the innermost exception, and its message becomes the
                // reported error text.
                string error = e.GetBaseException().Message;

                PingComputerException exception = new PingComputerException(error, e);

                WriteComputerError(exception, "Ping", ErrorCategory.ResourceUnavailable);
                Tracer.LogExit(e);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Classed as an invalid argument, with an id naming an invalid IP address.
                WriteComputerError(e, "PingInvalidIpAddress", ErrorCategory.InvalidArgument);
                Tracer.LogExit(e);
            }
            catch (NotSupportedException e)
            {
                // Error id and category mark this case as unsupported IPv6.
                WriteComputerError(e, "PingIPV6NotSupported", ErrorCategory.NotImplemented);
                Tracer.LogExit(e);
            }
        }
    }
}
