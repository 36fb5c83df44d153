/*
 * Tests the computer-listing command against a small directory served by slapd. It reads the
 * computers under a selected container or group, with and without recursion, and merges extra
 * columns from a CSV file. It runs the command with a Domain through a PowerShell runspace, and
 * checks that an executor whose work throws reports both an error and a Failed progress event.
 * IClassFixture shares one AdxDirectory, and so one server, across all tests in the class and
 * disposes it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Dalnovik.Adx;
using Dalnovik.Tests.Ldap;
using Xunit;

namespace Dalnovik.Tests.Adx
{
    /// <summary>A small domain on slapd: PC1 in ou=Sales, PC2 in ou=Lab below it; group Admins holds PC1 and group Nested, which holds PC2 and Admins again.</summary>
    public sealed class AdxDirectory : IDisposable
    {
        public const string Suffix = "dc=test,dc=local";

        public AdxDirectory()
        {
            // Admins and Nested are members of each other, so recursive group expansion has to end
            // despite the cycle. PC2 is reachable only through ou=Lab or through Nested, so only
            // recursive reads can return it.
            Server = new SlapdServer(Suffix, @"
dn: ou=Sales,dc=test,dc=local
objectClass: organizationalUnit

dn: cn=PC1,ou=Sales,dc=test,dc=local
objectClass: computer
dNSHostName: pc1.test.local
operatingSystemVersion: 10.0 (19045)

dn: ou=Lab,ou=Sales,dc=test,dc=local
objectClass: organizationalUnit

dn: cn=PC2,ou=Lab,ou=Sales,dc=test,dc=local
objectClass: computer

dn: cn=Nested,ou=Sales,dc=test,dc=local
objectClass: group
member: cn=PC2,ou=Lab,ou=Sales,dc=test,dc=local
member: cn=Admins,ou=Sales,dc=test,dc=local

dn: cn=Admins,ou=Sales,dc=test,dc=local
objectClass: group
member: cn=PC1,ou=Sales,dc=test,dc=local
member: cn=Nested,ou=Sales,dc=test,dc=local");
        }

        public SlapdServer Server { get; }

        /// <summary>
        /// Appends the suffix to a relative name, so "ou=Sales" becomes "ou=Sales,dc=test,dc=local"
        /// before Server.LdapPath turns it into a path; the caller owns the returned entry.
        /// </summary>
        public DirectoryEntry Entry(string rdn) => new DirectoryEntry(Server.LdapPath(rdn + "," + Suffix));

        public void Dispose() => Server.Dispose();
    }

    public class GetCaltafenADComputerTests : IClassFixture<AdxDirectory>
    {
        private readonly AdxDirectory _directory;

        public GetCaltafenADComputerTests(AdxDirectory directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// Non-recursive reads see only direct children or members (PC1). Recursive reads reach PC2
        /// through ou=Lab or through Nested, and Nested leads back to Admins.
        /// </summary>
        [Theory]
        [InlineData("ou=Sales", false, "PC1")]
        [InlineData("ou=Sales", true, "PC1,PC2")]
        [InlineData("cn=Admins,ou=Sales", false, "PC1")]
        [InlineData("cn=Admins,ou=Sales", true, "PC1,PC2")]
        public void TheSelectedContainerOrGroupGivesItsComputersWithTheirCustomProperties(string selected, bool recurse, string expected)
        {
            using (var folder = new TestFolder())
            {
                var file = folder.File("properties.csv");
                // The row key is lowercase "pc1" while the entry is PC1, so names are expected to
                // match ignoring case. The doubled quotes and the comma inside quotes must parse
                // to: Hall "A", floor 2.
                File.WriteAllText(file, "Name,Location,MacAddress\r\npc1,\"Hall \"\"A\"\", floor 2\",00-11-22-33-44-55\r\n");

                // Sorting by Name puts PC1 at index 0 in every row, which the checks below rely
                // on.
                var computers = GetCaltafenADComputerCommand.GetComputersFromDirectoryEntry(_directory.Entry(selected), recurse, file).OrderBy(c => c.Name).ToList();

                Assert.Equal(expected, string.Join(",", computers.Select(c => c.Name)));
                // The CSV columns appear as extra PSObject properties, while the base object stays
                // the ADComputer with DnsName read from dNSHostName.
                var pc1 = computers[0].AsPSObject();
                Assert.Equal("pc1.test.local", ((ADComputer)pc1.BaseObject).DnsName);
                Assert.Equal("Hall \"A\", floor 2", pc1.Properties.Single(p => p.Name == "Location").Value);
                Assert.Equal("00-11-22-33-44-55", pc1.Properties.Single(p => p.Name == "MacAddress").Value);
            }
        }

        [Fact]
        public void TheDomainSetSearchesTheGivenDomain()
        {
            // Registers the snap-in so that Add-PSSnapIn can load Caltafen.Adx by name in the
            // runspace below.
            CaltafenAdxCommandInstallerTests.CreateInstaller(typeof(GetCaltafenADComputerCommand).Assembly.Location).Install(new Hashtable());
            IList errors;

            new RunspaceInvoke().Invoke("Add-PSSnapIn Caltafen.Adx; Get-CaltafenADComputer -Domain corp.example", null, out errors);

            // Mono can't translate a domain name: the error names the domain that was searched.
            Assert.Contains("corp.example", Assert.Single(errors).ToString());
        }

        [Fact]
        public void AnExecutorWhoseWorkThrowsReportsTheComputerFailed()
        {
            var computer = new ADComputer(_directory.Entry("cn=PC1,ou=Sales"));
            var reports = new List<AdxProgressEventArgs>();
            // The handler keeps only events for this computer. The lock guards the list in case
            // events are raised on another thread.
            CommandFeedback.Register((sender, e) => { if (e.Computer == computer) lock (reports) reports.Add(e); });
            var output = new RecordingOutput();

            // InvokeExecutor is expected to catch the exception from Invoke, write it as one error
            // record and raise Failed carrying the exception message.
            new ThrowingExecutor(output, computer).InvokeExecutor();

            var error = Assert.Single(output.Errors);
            Assert.Equal("Cannot reach PC1", error.ToString());
            Assert.Equal(new[] { AdxProgressStatus.InProgress, AdxProgressStatus.Failed }, reports.Select(r => r.Status).ToArray());
            Assert.Equal("Cannot reach PC1", reports[1].Message);
        }

        /// <summary>
        /// Invoke reports progress first, which gives the InProgress event, and then throws.
        /// </summary>
        private sealed class ThrowingExecutor : CommandExecutor
        {
            public ThrowingExecutor(IThreadedCmdletOutput output, ADComputer computer) : base(output, computer)
            {
            }

            protected override string GenericErrorId => "TestWork";

            protected override void Invoke()
            {
                WriteUIProgress("Working...");
                throw new InvalidOperationException("Cannot reach " + Computer.Name);
            }
        }

        /// <summary>
        /// Keeps only error records. Stopping stays false, so the executor never sees a stop
        /// request.
        /// </summary>
        private sealed class RecordingOutput : IThreadedCmdletOutput
        {
            public List<ErrorRecord> Errors { get; } = new List<ErrorRecord>();

            public bool Stopping => false;

            public void WriteError(ErrorRecord errorRecord) => Errors.Add(errorRecord);

            public void WriteObject(object sendToPipeline) { }

            public void WriteObject(object sendToPipeline, bool expandCollections) { }

            public void WriteProgress(ProgressRecord progressRecord) { }

            public void WriteWarning(string warning) { }

            public void WriteVerbose(string text) { }

            public void WriteDebug(string debugText) { }
        }
    }
}
