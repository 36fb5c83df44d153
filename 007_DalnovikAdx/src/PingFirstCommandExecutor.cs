/*
 * Runs a per-computer command only after the computer answers a ping. Invoke pings first unless
 * NoPing is set, and it reports a failed ping as an error for that computer and returns without
 * calling InvokePinged, which subclasses implement with the actual work. With PassThru, a success
 * message also writes the computer to the output.
 */
using System;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Permissions;

using Dalnovik.Diagnostics;

namespace Dalnovik.Adx
{
    public abstract class PingFirstCommandExecutor : CommandExecutor
    {
        protected PingFirstCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer comp, bool noPing, int pingTimeout, bool passThru)
            : base(cmdletOutput, comp)
        {
            NoPing = noPing;
            PingTimeout = pingTimeout;
            PassThru = passThru;
        }

        public bool NoPing { get; private set; }

        public bool PassThru { get; private set; }

        public int PingTimeout { get; private set; }

        protected override void Invoke()
        {
            // With NoPing, the ping, its progress message and its entry log are all skipped.
            if (!NoPing)
            {
                Tracer.LogEntrance();
                try
                {
                    WriteUIProgress("Pinging...");
                    PingComputer(Computer, PingTimeout);                    
                }
                catch (PingComputerException e)
                {
                    // Every kind of ping failure is reported with the same error id and category,
                    // and then the command for this computer ends.
                    WriteComputerError(e, "Ping", ErrorCategory.ResourceUnavailable, "Ping: ");
                    Tracer.LogExit(e);
                    return;
                }
                catch (PingException e)
                {
                    // A PingException wraps the underlying cause, such as a socket error, so its
                    // base exception is the one reported.
                    var be = e.GetBaseException();
                    WriteComputerError(be, "Ping", ErrorCategory.ResourceUnavailable, "Ping: ");
                    Tracer.LogExit(e);
                    return;
                }
                catch (SocketException e)
                {
                    WriteComputerError(e, "Ping", ErrorCategory.ResourceUnavailable, "Ping: ");
                    Tracer.LogExit(e);
                    return;
                }
                catch (InvalidOperationException e)
                {
                    WriteComputerError(e, "Ping", ErrorCategory.ResourceUnavailable, "Ping: ");
                    Tracer.LogExit(e);
                    return;
                }
            }
            InvokePinged();
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected abstract void InvokePinged();

        protected void WriteUISuccess(string message)
        {
            base.WriteUISuccess(message);

            // The computer is written after each successful command, so it can be piped on.
            if (this.PassThru)
            {
                this.WriteObject(this.Computer.AsPSObject());
            }
        }

        public static void PingComputer(ADComputer computer, int timeout)
        {
            Tracer.LogEntrance(computer);
            using (var ping = new Ping())
            {
                // The DNS name is preferred, and a computer without one is pinged by its name. The
                // timeout is in milliseconds, as Ping.Send takes it.
                var ip = string.IsNullOrEmpty(computer.DnsName) ? computer.Name : computer.DnsName;
                PingReply reply = ping.Send(ip, timeout);

                // Any status other than Success, such as TimedOut, becomes a
                // PingComputerException, which Invoke reports.
                if (reply.Status != IPStatus.Success)
                {
                    var exp = new PingComputerException(reply.GetErrorMessage());
                    Tracer.LogExit(exp);
                    throw exp;
                }
            }
            Tracer.LogExit();
        }
    }
}
