/*
 * Tests the two computer-command snap-ins end to end. SnapinFixture installs both assemblies once
 * for the class through InstallUtil and starts a slapd directory whose one computer, PC1, points
 * at localhost. Each command test builds an ADComputer for PC1, registers a CommandFeedback
 * listener filtered to that object, pipes the computer as $input into a script run by
 * RunspaceInvoke, and then checks the progress reports and errors. Other tests read back the
 * registry entries the installers write, check the snap-ins' resource labels and send Wake-on-LAN
 * packets to a UDP listener on this machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using Dalnovik.Adx;
using Dalnovik.Exceptions;
using Dalnovik.GPUpdate.Command;
using Dalnovik.Net;
using Dalnovik.Tests.Ldap;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Snapins
{
    /// <summary>
    /// Both computer-command snap-ins installed by InstallUtil in this process (Mono caches registry keys per
    /// process) with the Adx UI beside them, uninstalled on dispose; and a domain on slapd whose computer PC1 is
    /// this machine.
    /// </summary>
    public sealed class SnapinFixture : IDisposable
    {
        /// <summary>
        /// Holds the install and uninstall logs; it is disposed last.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();

        public SnapinFixture()
        {
            // LDIF with one computer entry whose dNSHostName is localhost, so commands aimed at
            // PC1 reach this machine.
            Directory = new SlapdServer("dc=test,dc=local", "dn: cn=PC1,dc=test,dc=local\nobjectClass: computer\ndNSHostName: localhost");
            // Each install must return 0, or the fixture, and with it every test in the class,
            // fails.
            foreach (string assembly in Assemblies)
                Assert.Equal(0, InstallUtil.Program.Main(new[] { "/AdxFile=Dalnovik.Adx.UI.exe", "/LogFile=" + _folder.File("install.log"), assembly }));
        }

        /// <summary>
        /// Order matters: index 0 is the Caltafen.GPUpdate assembly and index 1 the GPUpdatePro
        /// one, matching the snap-in names in the install test.
        /// </summary>
        public static string[] Assemblies => new[] { typeof(GPUpdateInstaller).Assembly.Location, typeof(PingCaltafenComputer).Assembly.Location };

        public SlapdServer Directory { get; }

        /// <summary>
        /// Each call makes a new ADComputer; Reports matches by reference, so a test must pass the
        /// same instance to Reports and to Run.
        /// </summary>
        public ADComputer Computer() => new ADComputer(new DirectoryEntry(Directory.LdapPath("cn=PC1,dc=test,dc=local")));

        public void Dispose()
        {
            // Uninstall results are not checked, so a failing uninstall does not stop the
            // remaining cleanup.
            foreach (string assembly in Assemblies)
                InstallUtil.Program.Main(new[] { "/u", "/LogFile=" + _folder.File("uninstall.log"), assembly });
            Directory.Dispose();
            _folder.Dispose();
        }
    }

    /// <summary>The cmdlets trace (Tracer is process-wide) and the installer writes ADUC menu entries, hence the collection.</summary>
    [Collection("Tracer")]
    public class SnapinTests : IClassFixture<SnapinFixture>
    {
        private readonly SnapinFixture _fixture;

        public SnapinTests(SnapinFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>What the Adx UI is told about this computer from now on.</summary>
        private static List<AdxProgressEventArgs> Reports(ADComputer computer)
        {
            var reports = new List<AdxProgressEventArgs>();
            // The handler is never removed; matching the exact ADComputer instance keeps other
            // tests' reports out, and the lock serializes adds from whatever thread raises the
            // event.
            CommandFeedback.Register((sender, e) => { if (ReferenceEquals(e.Computer, computer)) lock (reports) reports.Add(e); });
            return reports;
        }

        /// <summary>Runs the script in the engine with the computer as $input; returns the errors it wrote.</summary>
        private static IList Run(string script, ADComputer computer)
        {
            IList errors;
            // Non-terminating errors come back through the out parameter; a terminating one throws
            // instead, as the licence test expects.
            new RunspaceInvoke().Invoke(script, new[] { computer }, out errors);
            return errors;
        }

        [Theory]
        [InlineData("", "Pinging...,Updating Group Policy...")]
        [InlineData(" -NoPing", "Updating Group Policy...")]
        public void UpdateGroupPolicyPingsTheComputerThenStartsGpupdateOnItThroughWmi(string parameters, string progress)
        {
            var computer = _fixture.Computer();
            var reports = Reports(computer);

            // Without -NoPing, the command reports Pinging and then Updating; with it, only
            // Updating.
            var errors = Run("Add-PSSnapIn Caltafen.GPUpdate; $input | Update-CaltafenGroupPolicy" + parameters, computer);

            Assert.Equal(progress, string.Join(",", reports.Where(r => r.Status == AdxProgressStatus.InProgress).Select(r => r.Message)));
            // Mono has no WMI: the remote process start fails, and the command reports it for this computer.
            var error = Assert.Single(errors);
            // The one error carries NotImplementedException's message, taken from a new instance
            // so the test follows the runtime's wording.
            Assert.Equal(new NotImplementedException().Message, error.ToString());
            // The last report for this computer is the failure, with the same text.
            Assert.Equal((AdxProgressStatus.Failed, error.ToString()), (reports.Last().Status, reports.Last().Message));
        }

        [Theory]
        [InlineData("Caltafen.GPUpdatePro", "Ping-CaltafenComputer")]
        [InlineData("Caltafen.GPUpdatePro", "Get-CaltafenRemoteRegistry -Key 'HKEY_LOCAL_MACHINE\\Software' -Value Version")]
        [InlineData("Caltafen.GPUpdatePro", "Invoke-CaltafenCommand -Command hostname")]
        [InlineData("Caltafen.GPUpdatePro", "Invoke-CaltafenRemoteCommand -Command hostname")]
        [InlineData("Caltafen.GPUpdatePro", "Send-CaltafenMessage -Message Hello")]
        [InlineData("Caltafen.GPUpdatePro", "Start-CaltafenEventViewer")]
        [InlineData("Caltafen.GPUpdatePro", "Start-CaltafenExplorer")]
        [InlineData("Caltafen.GPUpdatePro", "Start-CaltafenRemoteAssistance")]
        [InlineData("Caltafen.GPUpdatePro", "Start-CaltafenRemoteDesktop")]
        [InlineData("Caltafen.GPUpdate", "Update-CaltafenWsus")]
        [InlineData("Caltafen.GPUpdate", "Start-CaltafenComputer")]
        [InlineData("Caltafen.GPUpdate", "Stop-CaltafenComputer")]
        [InlineData("Caltafen.GPUpdate", "Restart-CaltafenComputer")]
        public void ALicensedCommandRefusesToRunOutsideTheAdxUiWithoutALicence(string snapIn, string command)
        {
            var computer = _fixture.Computer();
            var reports = Reports(computer);

            // Without a licence, the command throws before any progress, and the licence exception
            // is the inner exception of what the engine throws.
            var refusal = Assert.ThrowsAny<Exception>(() => Run("Add-PSSnapIn " + snapIn + "; $input | " + command, computer));

            var licenceError = Assert.IsType<InvalidLicenseException>(refusal.InnerException);
            Assert.Equal(Dalnovik.Adx.Resources.LicenseResources.UnLicensed, licenceError.Message);
            Assert.Empty(reports);
        }

        [Fact]
        public void InstallRegistersTheSnapInsTheirCommandsForTheAdxUiAndTheUpdateCommandsInTheAducMenus()
        {
            // The Adx UI executable is expected in the same folder as the snap-in assemblies.
            string folder = Path.GetDirectoryName(SnapinFixture.Assemblies[0]);
            var snapIns = new[] { "Caltafen.GPUpdate", "Caltafen.GPUpdatePro" };
            using (var commands = Registry.LocalMachine.OpenSubKey(@"Software\Dalnovik\Caltafen Adx\Commands"))
            {
                // Only command keys whose SnapIn value names one of the two snap-ins count.
                var registered = commands.GetSubKeyNames().Select(name => commands.OpenSubKey(name)).Where(key => snapIns.Contains(key.GetValue("SnapIn"))).ToList();
                // 5 and 9 commands: the four GPUpdate commands of the licence theory plus the
                // group policy update, and the nine GPUpdatePro ones.
                Assert.Equal(new[] { 5, 9 }, snapIns.Select(name => registered.Count(key => (string)key.GetValue("SnapIn") == name)));
                var start = registered.Single(key => key.Name.EndsWith(@"\Start-CaltafenComputer", StringComparison.OrdinalIgnoreCase));
                // The flags are DWORDs read back as int: multi-select on, users off and custom
                // computer properties on.
                Assert.Equal((SnapinFixture.Assemblies[0], typeof(StartCaltafenComputerCommand).FullName, "Start Computer", 1, 0, 1),
                    ((string)start.GetValue("Assembly"), (string)start.GetValue("TypeName"), (string)start.GetValue("DisplayName"),
                     (int)start.GetValue("SupportsMultiSelect"), (int)start.GetValue("SupportsUsers"), (int)start.GetValue("SupportsCustomComputerProperties")));
            }
            for (int i = 0; i < snapIns.Length; i++)
                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\PowerShell\1\PowerShellSnapIns\" + snapIns[i]))
                    Assert.Equal(SnapinFixture.Assemblies[i], key.GetValue("ModuleName"));
            // The same fixed key name appears under each of the four ADUC extension points,
            // running the Adx UI with an argument file.
            foreach (string extensionPoint in new[] { "Computer", "Ou", "Domain", "Group" })
                using (var gpupdate = Registry.LocalMachine.OpenSubKey(@"Software\Dalnovik\Caltafen Aduc Commands\" + extensionPoint + @"\C32F9CCF-FC54-4064-BBCE-D456B84FA9F9"))
                    Assert.Equal((Path.Combine(folder, "Dalnovik.Adx.UI.exe"), "GpUpdate", "Get-CaltafenADComputer -Recurse | Update-CaltafenGroupPolicy", 1),
                        ((string)gpupdate.GetValue("AssemblyToExecute"), (string)gpupdate.GetValue("CommandText"), (string)gpupdate.GetValue("SpecialTag"), (int)gpupdate.GetValue("UseArgumentFile")));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void EveryLabelTheAdxUiShowsForACommandParameterIsInItsSnapInsResources(int snapIn)
        {
            var assembly = Assembly.LoadFrom(SnapinFixture.Assemblies[snapIn]);
            // The strings are looked up as the assembly name plus .Resources.LocalizedStrings
            // inside that assembly.
            var strings = new ResourceManager(assembly.GetName().Name + ".Resources.LocalizedStrings", assembly);

            // Every property of every cmdlet class whose AdxUI attribute has a ResourceId.
            var labels = assembly.GetTypes().Where(t => t.IsDefined(typeof(CmdletAttribute), false)).SelectMany(t => t.GetProperties())
                .Select(p => p.GetCustomAttribute<AdxUIAttribute>()).Where(ui => ui != null && ui.ResourceId != null).ToList();

            Assert.NotEmpty(labels);
            // The ResourceId is the assertion message, so a failure names the missing label.
            Assert.All(labels, ui => Assert.False(string.IsNullOrEmpty(strings.GetString(ui.ResourceId)), ui.ResourceId));
        }

        [Theory]
        [InlineData("0011223344AB", true)]
        [InlineData("0011223344ab", true)]
        [InlineData("00-11-22-33-44-AB", false)]
        [InlineData("00:11:22:33:44:AB", false)]
        public void WakeOnLanSendsTheMagicPacketForATwelveDigitMacAddressToTheBroadcastAddressOfTheComputersSubnet(string mac, bool accepted)
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The timeout keeps a lost packet from hanging the test; Receive then throws
                // instead.
                listener.Client.ReceiveTimeout = 5000;
                int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                // The subnet of one address: its broadcast address is the computer itself, here this machine.
                Action wakeUp = () => WakeOnLan.WakeUp(mac, IPAddress.Loopback, IPAddress.Parse("255.255.255.255"), port);

                // MAC addresses with separators are refused before anything is sent.
                if (!accepted)
                {
                    Assert.Contains("12 hex characters", Assert.Throws<ArgumentException>(wakeUp).Message);
                    return;
                }
                wakeUp();
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet = listener.Receive(ref sender);

                var address = new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0xAB };
                // The magic packet: 6 bytes of 0xFF, then the 6-byte address 16 times, for 6 + 96
                // = 102 bytes.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(address, 16).SelectMany(b => b)), packet);
            }
        }

        [Fact]
        public void WakeOnLanSendsTheMagicPacketToTheDirectedBroadcastAddressOfALargerSubnet()
        {
            // Bound to all addresses rather than loopback only, so a packet sent to the subnet
            // broadcast address can arrive.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                listener.Client.ReceiveTimeout = 5000;
                int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;

                // 127.0.0.1 with mask 255.0.0.0 gives the subnet broadcast address 127.255.255.255.
                WakeOnLan.WakeUp("0011223344AB", IPAddress.Loopback, IPAddress.Parse("255.0.0.0"), port);
                var sender = new IPEndPoint(IPAddress.Any, 0);

                // 17 * 6 = 102 bytes, the size of the full magic packet.
                Assert.Equal(17 * 6, listener.Receive(ref sender).Length);
            }
        }
    }
}
