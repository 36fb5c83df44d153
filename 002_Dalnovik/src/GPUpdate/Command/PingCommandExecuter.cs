/*
 * Pings one computer with a timeout in milliseconds. It uses the DNS name when there is one and
 * the plain name otherwise. On success the round-trip time and replying address go onto the
 * computer object, a success line shows the time, and the computer is written to the pipeline. A
 * non-success reply or a ping exception is reported as an error for this computer and written to
 * the trace, not rethrown.
 */
using System;
using System.Globalization;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;

namespace Dalnovik.GPUpdate.Command
{
    internal class PingCommandExecuter : CommandExecutor
    {
        /// <summary>
        /// Timeout in milliseconds for Ping.Send.
        /// </summary>
        private readonly int timeout;

        public PingCommandExecuter(IThreadedCmdletOutput output, ADComputer computer, int timeout) : base(output, computer)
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
                var pingSender = new Ping();
                // Use the DnsName instead of the ComputerName in case we can't perform netbios lookups
                string computerName = string.IsNullOrEmpty(Computer.DnsName) ? Computer.Name : Computer.DnsName;

                // Send waits up to timeout milliseconds; a timeout comes back as a reply status,
                // not as an exception.
                var reply = pingSender.Send(computerName, timeout);

                if (reply.Status == IPStatus.Success)
                {
                    Computer.AddProperty("RoundTripTime", reply.RoundtripTime);
                    Computer.AddProperty("Address", reply.Address);
                    WriteUISuccess(string.Format(CultureInfo.InvariantCulture, "{0} ms", reply.RoundtripTime));
                    // Only reachable computers are written to the pipeline, so the output can be
                    // passed on to further commands.
                    WriteObject(Computer.AsPSObject());
                }
                else
                {
                    // The error text is taken from the reply's status through the GetErrorMessage
                    // extension.
                    var pingComputerException = new PingComputerException(reply.GetErrorMessage());
                    WriteComputerError(pingComputerException, "Ping", ErrorCategory.ResourceUnavailable);
                    Tracer.LogExit(pingComputerException);
                }
            }
            catch (PingException ex)
            {
                // The innermost exception's message is used, and the original exception is kept as
                // the inner exception.
                var anotherException = new PingComputerException(ex.GetBaseException().Message, ex);
                WriteComputerError(anotherException, "Ping", ErrorCategory.ResourceUnavailable);
                Tracer.LogExit(ex);
            }
            catch (SocketException ex)
            {
                // Socket errors are filed as an invalid-address error.
                WriteComputerError(ex, "PingInvalidIpAddress", ErrorCategory.InvalidArgument);
                Tracer.LogExit(ex);
            }
            catch (NotSupportedException ex)
            {
                // NotSupportedException is reported as IPv6 not supported.
                WriteComputerError(ex, "PingIPV6NotSupported", ErrorCategory.NotImplemented);
                Tracer.LogExit(ex);
            }
        }
    }
}
