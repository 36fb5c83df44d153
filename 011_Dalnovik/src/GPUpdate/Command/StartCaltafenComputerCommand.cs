/*
 * Wakes computers with Wake-on-LAN packets. The cmdlet binds either DHCP server names or a
 * caller-supplied IP address, MAC and subnet mask, and creates one executor per computer that
 * carries those values. Each executor first pings the computer and stops if it answers. Otherwise
 * it sends the packets directly or, in DHCP mode, resolves the servers, asks each one for the
 * computer's MAC, address and mask by DNS name, and sends packets for every hit. It can then ping
 * until the computer answers or the wait runs out, and errors are written per computer without
 * ending the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Dalnovik.Adx;
using Dalnovik.Diagnostics;
using Dalnovik.Net;
using System.Management.Automation;

namespace Dalnovik.GPUpdate.Command
{
    /// <summary>
    /// Cmdlet that wakes computers by sending Wake-on-LAN packets.
    /// </summary>
    [GpUpdateCommand(SupportsMultiSelect = true, SupportsUsers = false, SupportsAdditionalADComputerProperties = true, DisplayName = "Start Computer")]
    [Cmdlet("Start", "CaltafenComputer", DefaultParameterSetName = DhcpParameteretSet, SupportsShouldProcess = true)]
    public class StartCaltafenComputerCommand : GPUpdateCommand
    {
        /// <summary>
        /// Parameter set name for the DHCP scenario.
        /// </summary>
        private const string DhcpParameteretSet = "DHCPParameterSet";
        /// <summary>
        /// Parameter set name for the Network info scenario.
        /// </summary>
        private const string NetworkInfoParameteretSet = "NetworkInfoParameterSet";
        /// <summary>
        /// The number of seconds between pings while waiting for a computer to start.
        /// </summary>
        private const int PingAfterIntervalInSecs = 5;

        /// <summary> Gets or sets the computer(s) to start. The computers
        /// can either be specified directly, or provided via pipeline. </summary>
        [StringToADComputer]
        [Parameter(Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [Alias("Name")]
        [AdxUI(Visible = false)]
        public new ADComputer[] ADComputer
        {
            // Redeclared with new so this cmdlet can attach its own parameter attributes; the
            // value is still stored in and read from the base property.
            get { return base.ADComputer; }
            set { base.ADComputer = value; }
        }

        /// <summary>
        /// A list with the DHCP servers used in the environment.
        /// </summary>
        [Parameter(ParameterSetName = DhcpParameteretSet, ValueFromPipelineByPropertyName = true)]
        [AdxUIAttribute(ResourceId = "DisplayNameDhcpServer")]
        public string[] DhcpServer { get; set; }

        /// <summary>
        /// The UDP port number which is used by WOL packets.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        [AdxUIAttribute(ResourceId = "DisplayNamePort")]
        public int Port { get; set; }

        /// <summary>
        /// When set, the executor pings after sending the packets until the computer answers or
        /// WaitForStartSeconds runs out; otherwise it reports success as soon as the packets are
        /// sent.
        /// </summary>
        [Parameter]
        [AdxUIAttribute(ResourceId = "DisplayNameWaitForStart")]
        public SwitchParameter WaitForStart { get; set; }

        /// <summary>
        /// Gets or sets a period of time in seconds for which the cmdlet will wait
        /// for the computers to be available on the network.
        /// </summary>
        [Parameter]
        [AdxUIAttribute(ResourceId = "DisplayNameWaitForStartSeconds")]
        public int WaitForStartSeconds { get; set; }

        /// <summary>
        /// Gets or sets the IPv4 Address.
        /// </summary>
        /// <value>The IP address.</value>
        [Parameter(ParameterSetName = NetworkInfoParameteretSet, Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        [AdxUIAttribute(Visible = false)]
        public string IPAddress { get; set; }

        /// <summary>
        /// Gets or sets the Mac Address.
        /// </summary>
        /// <value>The mac address.</value>
        [Parameter(ParameterSetName = NetworkInfoParameteretSet, Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        [AdxUIAttribute(Visible = false)]
        public string MacAddress { get; set; }

        /// <summary>
        /// Gets or sets the subnet mask, in the form W.X.Y.Z
        /// </summary>
        /// <value>The subnet mask.</value>
        [Parameter(ParameterSetName = NetworkInfoParameteretSet, Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        [AdxUIAttribute(Visible = false)]
        public string SubnetMask { get; set; }
        /// <summary>
        /// When set, each computer that was woken is written to the pipeline; a computer that was
        /// already running is not emitted, because Invoke returns before that step.
        /// </summary>
        [Parameter]
        [AdxUIAttribute(Visible = false)]
        public SwitchParameter PassThru { get; set; }
        protected override int BatchSize
        {
            get { return 200; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StartCaltafenComputerCommand"/> class.
        /// </summary>
        public StartCaltafenComputerCommand()
            : base("StartCaltafenComputerCommand.log")
        {
            // Defaults apply unless the caller binds other values: UDP port 7, and a 300-second
            // wait that WaitForComputerToStart splits into 5-second intervals.
            Port = 7;
            WaitForStartSeconds = 300;
        }

        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput)
        {
            // Picks the executor constructor by parameter set. The DHCP set passes the server
            // list, which may be null and is then filled from AD for each computer. The
            // network-info set passes the caller's address, MAC and mask directly.
            switch (ParameterSetName)
            {
                case DhcpParameteretSet:
                    return new StartComputerCommandExecutor(cmdletOutput, computer, DhcpServer, Port,
                                                            WaitForStart, WaitForStartSeconds,
                                                            PassThru);
                case NetworkInfoParameteretSet:
                    return new StartComputerCommandExecutor(cmdletOutput, computer,
                                                            IPAddress,
                                                            MacAddress,
                                                            SubnetMask,
                                                            Port, WaitForStart, WaitForStartSeconds,
                                                            PassThru);
            }

            // Reached only if a parameter set other than the two declared ones is active.
            throw new InvalidOperationException("Unexpected parameter set");
        }

        protected override string GetProcessAction(ADComputer computer)
        {
            // The action text differs only in whether a DHCP lookup will take place for the
            // computer.
            string action = ParameterSetName == NetworkInfoParameteretSet
                                ? "Send WoL package without Dhcp look-up"
                                : "Send WoL package with Dhcp look-up";

            return action;
        }

        /// <summary>
        /// This class does the real work of resolving the IP addresses of the dhcp servers and
        /// looking up the mac address of the computer in them. Then sends magic packets to the
        /// broadcast address and to the computer's ip address and subnetmask.
        /// A new instance of this class is created for every computer object.
        /// </summary>
        private sealed class StartComputerCommandExecutor : CommandExecutor
        {
            /// <summary>
            /// Parameter set name for the DHCP scenario.
            /// </summary>
            private const string DhcpParameterSet = "Dhcp";
            /// <summary>
            /// Parameter set name for the NetworkInfo scenario.
            /// </summary>
            private const string NetworkInfoParameterSet = "Network";
            /// <summary>
            /// Mode tag set by whichever constructor runs, always one of the two constants above.
            /// Invoke branches on this tag, so it does not depend on the cmdlet's parameter set
            /// names.
            /// </summary>
            private readonly string _parameterSetName;
            private readonly bool _passThru;
            private readonly int _port;
            private readonly bool _waitForStart;
            private readonly int _waitForStartSeconds;
            /// <summary>
            /// Not readonly: WakeUpDhcp replaces the user's list with resolved IP addresses or with
            /// the servers found in AD, so before that call it holds names and afterwards it holds
            /// addresses.
            /// </summary>
            private string[] _dhcpServer;
            /// <summary>
            /// Only the network-info constructor sets these three properties; in DHCP mode they
            /// stay null and Invoke never reads them.
            /// </summary>
            private string IPAddress { get; set; }
            private string MacAddress { get; set; }
            private string SubnetMask { get; set; }
            protected override string GenericErrorId
            {
                get { return "StartComputer"; }
            }

            public StartComputerCommandExecutor(IThreadedCmdletOutput cmdletOutput, ADComputer computer, string ipAddress, string macAddress, string subnetMask, int port, bool waitForStart, int waitForStartSeconds, bool passThru)
                : base(cmdletOutput, computer)
            {
                IPAddress = ipAddress;
                MacAddress = macAddress;
                SubnetMask = subnetMask;
                _port = port;
                _waitForStart = waitForStart;
                _waitForStartSeconds = waitForStartSeconds;
                _passThru = passThru;
                _parameterSetName = NetworkInfoParameterSet;
            }

            /// <summary>
            /// DHCP-mode constructor; pingAfter and pingAfterTime are stored in the wait-for-start
            /// fields.
            /// </summary>
            public StartComputerCommandExecutor(IThreadedCmdletOutput output, ADComputer computer, string[] dhcpServer, int port, bool pingAfter, int pingAfterTime, bool passThru)
                : base(output, computer)
            {
                _dhcpServer = dhcpServer;
                _port = port;
                _waitForStart = pingAfter;
                _waitForStartSeconds = pingAfterTime;
                _passThru = passThru;
                _parameterSetName = DhcpParameterSet;
            }

            /// <summary>
            /// Runs once per computer. It pings first and stops if the computer answers, sends wake
            /// packets in the chosen mode, optionally waits for the computer to answer, and then
            /// emits the computer when PassThru is set. The four caught exception types are written
            /// as errors for this computer and do not stop the whole command.
            /// </summary>
            protected override void Invoke()
            {
                Tracer.LogEntrance();
                try
                {
                    // A computer that already answers counts as a success: no packets are sent,
                    // and the early return also skips PassThru output.
                    if (IsComputerRunning(Computer))
                    {
                        WriteUISuccess("Computer already running");
                        WriteDebug("Computer already running: " + Computer.Name);
                        return;
                    }

                    if (_parameterSetName == NetworkInfoParameterSet)
                    {
                        WriteDebug("Sending WoL package without Dhcp-lookup: " + Computer.Name);

                        // The MAC is normalised by removing dashes and colons, so
                        // 00-1A-2B-3C-4D-5E and 00:1A:2B:3C:4D:5E both become 001A2B3C4D5E. The
                        // address and mask strings are parsed here, so malformed input fails
                        // before any packet is sent.
                        WakeUpComputerWithNetworkInfo(MacAddress.Replace("-", "").Replace(":", ""), _port,
                                                      System.Net.IPAddress.Parse(IPAddress),
                                                      System.Net.IPAddress.Parse(SubnetMask));
                    }
                    else
                    {
                        WriteDebug("Sending WoL package with Dhcp look-up: " + Computer.Name);
                        WakeUpDhcp(Computer);
                    }

                    if (_waitForStart == false)
                    {
                        WriteUISuccess("Wake up packets sent.");
                    }
                    else
                    {
                        WriteUIProgress("Wake up packets sent...");
                        // Throws PingComputerException on timeout, and the catch below turns that
                        // into a ping-timeout error, so the success message is written only after
                        // the computer has answered.
                        WaitForComputerToStart(Computer, _waitForStartSeconds);
                        WriteUISuccess("Computer successfully started.");
                    }

                    if (_passThru)
                    {
                        WriteObject(Computer.AsPSObject());
                    }
                }
                catch (NoServersFoundDhcpException ex)
                {
                    WriteComputerError(ex, "StartComputerNoDhcpServersFound", ErrorCategory.ObjectNotFound);
                }
                catch (ArgumentException ex)
                {
                    // Covers the missing-DNS-name check in WakeUpDhcp.
                    WriteComputerError(ex, "StartComputerInvalidArg", ErrorCategory.InvalidArgument);
                }
                catch (ComputerNotInDhcpException ex)
                {
                    // WakeUpComputer raises this only when no DHCP server yielded the computer's
                    // data; the message lists each failure together with its servers.
                    WriteComputerError(ex, "StartComputerNotInDhcp", ErrorCategory.ResourceUnavailable);
                }
                catch (PingComputerException ex)
                {
                    WriteComputerError(ex, "StartComputerPingTimeout", ErrorCategory.ResourceUnavailable);
                }

                Tracer.LogExit();
            }

            /// <summary>
            /// Decides which DHCP servers to query and hands them to WakeUpComputer. A DNS name is
            /// required because the servers are searched by it. If either branch leaves an empty
            /// server set, the method throws NoServersFoundDhcpException.
            /// </summary>
            private void WakeUpDhcp(ADComputer computer)
            {
                Tracer.LogEntrance(computer);
                if (String.IsNullOrEmpty(computer.DnsName))
                {
                    ArgumentException exception = new ArgumentException("No DNS name found in AD for the computer.");
                    Tracer.LogExit(exception);
                    throw exception;
                }
                // If no dhcp server was specified by the user then get the dhcp servers from the AD.
                if (_dhcpServer == null || _dhcpServer.Length == 0)
                {
                    _dhcpServer = Dalnovik.Net.DhcpServer.GetDsDhcpServers().ToArray();
                    if (_dhcpServer.Length == 0)
                    {
                        NoServersFoundDhcpException exception = new NoServersFoundDhcpException();
                        Tracer.LogExit(exception);
                        throw exception;
                    }
                }
                else
                {
                    // User-given names are resolved to IP addresses and names that fail to resolve
                    // are dropped, so a list made only of unresolvable names also ends in the
                    // exception below.
                    _dhcpServer = GetDhcpServerIpAddresses();
                    if (_dhcpServer == null || _dhcpServer.Length == 0)
                    {
                        NoServersFoundDhcpException exception = new NoServersFoundDhcpException();
                        Tracer.LogExit(exception);
                        throw exception;
                    }
                }

                WakeUpComputer(computer, _dhcpServer, _port);

                Tracer.LogExit();
            }

            /// <summary>
            /// Tests if the computer is running using ping.
            /// </summary>
            /// <param name="computer">The computer.</param>
            /// <returns>True if computer is running and can be pinged.</returns>
            private static bool IsComputerRunning(ADComputer computer)
            {
                Tracer.LogEntrance(computer);

                bool isRunning = false;

                try
                {
                    // Any exception from this ping, whatever its cause, is read as not running, so
                    // an unreachable or unresolvable host still goes on to the wake-up step.
                    PingFirstCommandExecutor.PingComputer(computer, 1000);
                    isRunning = true;
                }
                catch
                {
                }

                return Tracer.LogExit(isRunning);
            }

            /// <summary>
            /// Groups failures by message, mapping each distinct message to the servers that
            /// produced it. For example, an access-denied error from servers A and B becomes one
            /// entry listing both servers.
            /// </summary>
            private static void AddDhcpServerError(IDictionary<string, List<string>> errors, string message, string server)
            {
                Tracer.Log(errors.ToString(), message, server);

                List<string> servers;
                if (!errors.TryGetValue(message, out servers))
                {
                    servers = new List<string>();
                    errors.Add(message, servers);
                }

                servers.Add(server);
                Tracer.LogExit();
            }

            private static string FormatExceptionMessage(Dictionary<string, List<string>> errors)
            {
                StringBuilder message = new StringBuilder();
                foreach (KeyValuePair<string, List<string>> error in errors)
                {
                    string servers = String.Join(", ", error.Value.ToArray());

                    // Each entry is filled into the localized DhcpErrorFormat with the message and
                    // its servers joined by commas.
                    message.AppendFormat(CultureInfo.InvariantCulture, Resources.LocalizedStrings.DhcpErrorFormat, error.Key, servers);
                    message.Append(", ");
                }

                // Requires at least one entry, which WakeUpComputer ensures before calling. Every
                // entry ends with ", ", and the final one is trimmed here.
                message.Length -= 2;

                return message.ToString();
            }

            private static void WakeUpComputerWithNetworkInfo(string macAddress, int portNumber,
                                                              IPAddress ipAddress, IPAddress subnetMask)
            {
                Tracer.LogEntrance(macAddress, portNumber, ipAddress, subnetMask);

                // Two sends: one call gets only the MAC and port, the other also gets the client's
                // IP address and subnet mask, so the packet goes out through both WakeOnLan
                // overloads.
                WakeOnLan.WakeUp(macAddress, portNumber);
                WakeOnLan.WakeUp(macAddress, ipAddress, subnetMask, portNumber);

                Tracer.LogExit();
            }

            private static Dalnovik.Net.DhcpServer.DhcpClientInformation GetComputerDhcpInfo(ADComputer computer, string dhcpServer)
            {
                Tracer.LogEntrance(computer, dhcpServer);

                // Looks the client up on this one server by its DNS name; an empty hardware
                // address in the result means the computer is not registered there.
                Dalnovik.Net.DhcpServer.DhcpClientInformation Info = Dalnovik.Net.DhcpServer.FindComputerInformationByName(dhcpServer, computer.DnsName);

                if (string.IsNullOrEmpty(Info.ClientHardwareAddress))
                {
                    ComputerNotInDhcpException exception = new ComputerNotInDhcpException();
                    Tracer.LogExit(exception);
                    throw exception;
                }

                // The guard means the address and mask are converted to strings only when tracing
                // is on.
                if (Tracer.Enabled)
                {
                    Tracer.Log("The computer '{0}' was found with IP address '{1}', subnet '{2}' and MAC '{3}'", computer.DnsName, Info.ClientIpAddress.ToString(), Info.SubnetMask.ToString(), Info.ClientHardwareAddress);
                }

                Tracer.LogExit(Info);

                return Info;
            }

            /// <summary>
            /// Turns a Win32 failure from a DHCP server call into an exception whose message
            /// WakeUpComputer records. It returns the exception without throwing it, so the
            /// caller's loop goes on to the next server. Codes 5 and 1722 get fixed messages, while
            /// every other code keeps the Win32 message.
            /// </summary>
            private static Exception HandleWin32Error(Win32Exception ex, ADComputer computer, string serverIpAddress)
            {
                Tracer.LogEntrance(ex, computer, serverIpAddress);

                Exception exToReturn;
                // The current principal's name appears only in the access-denied trace text.
                string currentPrincipalName = WindowsIdentity.GetCurrent().Name;

                switch (ex.NativeErrorCode)
                {
                    case 5:  // access denied
                        if (Tracer.Enabled)
                        {
                            string eventLogText = string.Format(CultureInfo.InvariantCulture, Resources.LocalizedStrings.EventLogErrorTextDhcpAccessDenied, serverIpAddress, currentPrincipalName);
                            Tracer.Log(eventLogText);
                        }

                        exToReturn = new UnauthorizedAccessException("Access to DHCP server denied.");
                        break;
                    case 1722: // RPC server not available
                        // An unavailable RPC server is also written to the event log as a warning
                        // with id 2002.
                        string logError = string.Format(CultureInfo.InvariantCulture, Resources.LocalizedStrings.EventlogErrorTextDhcpServerOffline, serverIpAddress);
                        Logger.LogToEventLog(logError, EventLogEntryType.Warning, 2002);
                        Tracer.Log(logError);
                        exToReturn = new DhcpServerException(Resources.LocalizedStrings.WorkingTextDhcpServerOffline);
                        break;
                    default:
                        // Any other code is logged with id 2000, and the text includes the
                        // computer's DNS name and the native error code.
                        string eventLogText2 = string.Format(CultureInfo.InvariantCulture, Resources.LocalizedStrings.EventLogErrorTextDhcpWin32Error, computer.DnsName, serverIpAddress, ex.NativeErrorCode, ex);
                        Logger.LogToEventLog(eventLogText2, EventLogEntryType.Warning, 2000);
                        Tracer.Log(eventLogText2);
                        exToReturn = new DhcpServerException(ex.Message);
                        break;
                }
                Tracer.LogExit(exToReturn);
                return exToReturn;
            }

            /// <summary>
            /// Resolves each non-empty, trimmed server name through DNS and adds each returned
            /// address once, in order of first appearance. A name that fails to resolve is traced
            /// and skipped. For example, two names that resolve to the same address add that
            /// address only once.
            /// </summary>
            private string[] GetDhcpServerIpAddresses()
            {
                Tracer.LogEntrance();

                List<string> ipAddressList = new List<string>();
                foreach (string server in this._dhcpServer.Where(server => !string.IsNullOrEmpty(server)))
                {
                    try
                    {
                        Tracer.Log("Retrieving IP address for server '{0}'", server);
                        string dhcpHostname = server.Trim();
                        IPHostEntry dhcpServerEntry = Dns.GetHostEntry(dhcpHostname);
                        IEnumerable<string> dhcpServerEntryAddressesList = dhcpServerEntry.AddressList.Select(ipAddress => ipAddress.ToString());
                        foreach (string address in dhcpServerEntryAddressesList.Where(address => !ipAddressList.Contains(address)))
                        {
                            Tracer.Log("Adding IP address '{0}'", address);
                            ipAddressList.Add(address);
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Log(ex);
                    }
                }
                Tracer.LogExit();
                return ipAddressList.ToArray();
            }

            /// <summary>
            /// Pings every 5 seconds until the computer answers, Stopping is set, or the intervals
            /// run out. With totalPingTime 300 there are 60 intervals, so counter runs from 1 to
            /// 59. That allows at most 59 pings, with a 5-second sleep after each failed one, and
            /// reaching 60 means the wait expired.
            /// </summary>
            private void WaitForComputerToStart(ADComputer computer, int totalPingTime)
            {
                Tracer.LogEntrance(computer, totalPingTime);

                int counter = 1;
                int numberOfIntervals = totalPingTime / PingAfterIntervalInSecs;
                for (; counter < numberOfIntervals; counter++)
                {
                    // Checked before each ping, so cancelling the command ends the wait with
                    // OperationCanceledException instead of sleeping on.
                    if (Stopping)
                    {
                        OperationCanceledException exception =
                            new OperationCanceledException(
                                "Waiting for computer to start was canceled.");
                        Tracer.LogExit(exception);
                        throw exception;
                    }

                    try
                    {
                        using (Ping ping = new Ping())
                        {
                            // Falls back to the plain name when AD has no DNS name for the
                            // computer.
                            string hostToPing = String.IsNullOrEmpty(computer.DnsName)
                                                    ? computer.Name
                                                    : computer.DnsName;
                            // The Ping.Send timeout is 1000 milliseconds, on top of the 5-second
                            // sleep for each interval.
                            PingReply reply = ping.Send(hostToPing, 1000);
                            if (reply.Status == IPStatus.Success)
                            {
                                break;
                            }

                            // A timeout shows the attempt count out of the total, and any other
                            // status shows that status.
                            WriteUIProgress(reply.Status == IPStatus.TimedOut
                                                ? string.Format(CultureInfo.InvariantCulture, "Pinging ({0}/{1})", counter, numberOfIntervals)
                                                : string.Format(CultureInfo.InvariantCulture, "Pinging ({0})", reply.Status));
                        }

                        Thread.Sleep(PingAfterIntervalInSecs * 1000);
                    }
                    catch (PingException e)
                    {
                        // A PingException ends the wait at once, without retrying, and carries the
                        // message of its inner exception.
                        PingComputerException exception = new PingComputerException(e.InnerException.Message);
                        Tracer.LogExit(exception);
                        throw exception;
                    }
                }

                // counter equals numberOfIntervals only when the loop ran out without a successful
                // reply, because a success breaks while counter is still below it.
                if (counter == numberOfIntervals)
                {
                    PingComputerException exception = new PingComputerException("Computer didn't start within configured time");
                    Tracer.LogExit(exception);
                    throw exception;
                }

                Tracer.LogExit();
            }

            /// <summary>
            /// Queries each DHCP server in turn and sends wake packets for every server that knows
            /// the computer, so the same machine can receive packets more than once. Failures are
            /// collected per server. A single ComputerNotInDhcpException with the grouped messages
            /// is thrown only when no server succeeded and at least one failed.
            /// </summary>
            private void WakeUpComputer(ADComputer computer, IEnumerable<string> dhcpServers, int portNumber)
            {
                Tracer.LogEntrance(computer, dhcpServers, portNumber);

                Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
                bool anyCommandSucceded = false;

                foreach (string dhcpServer in dhcpServers)
                {
                    try
                    {
                        Dalnovik.Net.DhcpServer.DhcpClientInformation dhcpInfo = GetComputerDhcpInfo(computer, dhcpServer);
                        string macAddress = dhcpInfo.ClientHardwareAddress;
                        System.Net.IPAddress ipAddress = dhcpInfo.ClientIpAddress;
                        System.Net.IPAddress subnetMask = dhcpInfo.SubnetMask;

                        WakeUpComputerWithNetworkInfo(macAddress, portNumber, ipAddress, subnetMask);
                        anyCommandSucceded = true;
                    }
                    catch (ComputerNotInDhcpException ex)
                    {
                        Tracer.Log("The computer '{0}' is not registered on the DHCP server '{1}'", computer.DnsName, dhcpServer);
                        AddDhcpServerError(errors, ex.Message, dhcpServer);
                        // A not-registered result goes only to verbose output, while the Win32 and
                        // other failures below are written as warnings.
                        WriteVerbose(ex.Message + ": " + dhcpServer);
                    }
                    catch (Win32Exception ex)
                    {
                        // The Win32 error is translated first, so the recorded message is the
                        // fixed text for access-denied or RPC-unavailable codes.
                        Exception exToHandle = HandleWin32Error(ex, computer, dhcpServer);
                        AddDhcpServerError(errors, exToHandle.Message, dhcpServer);
                        WriteWarning(exToHandle.Message + ": " + dhcpServer);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Log(ex);
                        string eventLogText = string.Format(CultureInfo.InvariantCulture, Resources.LocalizedStrings.EventLogErrorTextDhcpClientNotFound, computer.DnsName, dhcpServer, ex);
                        Tracer.Log(eventLogText);
                        AddDhcpServerError(errors, ex.Message, dhcpServer);
                        WriteWarning(ex.Message);
                    }
                }

                // WakeUpDhcp passes a non-empty list, so getting here without any success means
                // errors has at least one entry.
                if (!anyCommandSucceded && errors.Count > 0)
                {
                    ComputerNotInDhcpException ex = new ComputerNotInDhcpException(FormatExceptionMessage(errors));
                    Tracer.LogExit(ex);
                    throw ex;
                }

                Tracer.LogExit();
            }
        }
    }
}
