/*
 * Tests Target and PowerShellHostExecutor. Target turns an ADUC selection of LDAP paths into a
 * Get-CaltafenADComputer line and the computers it covers. PowerShellHostExecutor runs a command
 * on those computers in process. The AdxDirectory fixture is shared by the class. Results reach
 * the ExecutionResultList rows through CommandFeedback, and failures reach them through the
 * executor's ExecutionFailed event.
 */
using System.Linq;
using System.Threading;
using Dalnovik.Adx;
using Dalnovik.Adx.UI;
using Dalnovik.Adx.UI.PowerShellParser;
using Dalnovik.Tests.Adx;
using Xunit;

namespace Dalnovik.Tests.AdxUI
{
    /// <summary>The ADUC selection as LDAP paths on the slapd domain of <see cref="AdxDirectory"/>.</summary>
    [Collection("Tracer")]
    public class TargetAndExecutionTests : IClassFixture<AdxDirectory>
    {
        private readonly AdxDirectory _directory;

        public TargetAndExecutionTests(AdxDirectory directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// Each relative name gets the directory suffix, so "ou=Sales" becomes the LDAP path of
        /// "ou=Sales,dc=test,dc=local".
        /// </summary>
        private string[] Paths(params string[] rdns) => rdns.Select(r => _directory.Server.LdapPath(r + "," + AdxDirectory.Suffix)).ToArray();

        /// <summary>
        /// One computer gives -name and counts as single, and two computers give a name list. An OU
        /// gives -dn with its options, a group gives -group, and a computer mixed with a group
        /// falls back to full DNs.
        /// </summary>
        [Theory]
        [InlineData(new[] { "cn=PC1,ou=Sales" }, false, null, TargetType.ComputerNames, true, "Get-CaltafenADComputer -name:'PC1'")]
        [InlineData(new[] { "cn=PC1,ou=Sales", "cn=PC2,ou=Lab,ou=Sales" }, false, null, TargetType.ComputerNames, false, "Get-CaltafenADComputer -name:'PC1', 'PC2'")]
        [InlineData(new[] { "ou=Sales" }, true, "/data/it's.csv", TargetType.DistinguishedName, false, "Get-CaltafenADComputer -dn:'ou=Sales,dc=test,dc=local' -Recurse -CustomPropertyFile:'/data/it''s.csv'")]
        [InlineData(new[] { "cn=Admins,ou=Sales" }, false, null, TargetType.Groups, false, "Get-CaltafenADComputer -group:'Admins'")]
        [InlineData(new[] { "cn=PC1,ou=Sales", "cn=Admins,ou=Sales" }, false, null, TargetType.DistinguishedName, false, "Get-CaltafenADComputer -dn:'cn=PC1,ou=Sales,dc=test,dc=local', 'cn=Admins,ou=Sales,dc=test,dc=local'")]
        public void TheSelectionGivesTheGetCaltafenADComputerLineThatReadsBackItsOptions(string[] selected, bool recurse, string file, TargetType type, bool single, string line)
        {
            var target = new Target(Paths(selected), recurse, file);

            Assert.Equal((type, single, line), (target.TargetType, target.TargetsSingleComputer, target.GetPowerShellCommandLine()));
            // CreateTarget reads Recurse and the property file back from the parsed line. A second
            // command is appended because the parser expects a pipeline.
            var readBack = Target.CreateTarget(Paths(selected), Parser.ParsePowerShellCommandLine(line + " | Invoke-AdxUITest"));
            Assert.Equal((target.Recurse, file), (readBack.Recurse, readBack.CustomPropertyFile));
        }

        [Fact]
        public void ADomainIsAlwaysRecursedAndHasNoRecurseOption()
        {
            // The path is the domain root itself.
            var target = new Target(new[] { _directory.Server.LdapPath(AdxDirectory.Suffix) }, false, null);

            // The target recurses even though it was built with false, and it offers no recursion
            // option.
            Assert.Equal((TargetType.Domain, true, false), (target.TargetType, target.Recurse, target.SupportsRecursion));
        }

        [Fact]
        public void TheCommandRunsInProcessOnTheTargetComputersAndTheirRowsTakeItsReports()
        {
            // Registering makes the test snap-in available for the executor to load.
            AdxUITestCommands.Register();
            var target = new Target(Paths("ou=Sales"), true, null);
            // Rows exist for every computer before the run, so the updates have rows to land on.
            var rows = new ExecutionResultList();
            foreach (var computer in target.ADComputers)
                rows.Add(new ExecutionResult(computer));
            // Feedback can arrive from other threads, so each update takes the lock on rows.
            CommandFeedback.Register((sender, e) => { lock (rows) rows.UpdateExecution(e); });

            // FailOn:PC2 makes PC2 throw while PC1 succeeds with "Done".
            Run(target, "Invoke-AdxUITest -Message:Done -FailOn:PC2", rows);

            // Rows are sorted by name because computers may finish in any order.
            Assert.Equal("PC1 Succeeded Done|PC2 Failed Cannot reach PC2", string.Join("|", rows.OrderBy(r => r.Computer.Name).Select(r => $"{r.Computer.Name} {r.Status} {r.Result}")));
            // Every row gets a timestamp different from the default DateTime.
            Assert.All(rows, r => Assert.NotEqual(default(System.DateTime).ToString(), r.Timestamp));
        }

        [Fact]
        public void ARunThatFailsMarksTheUnfinishedComputersFailed()
        {
            AdxUITestCommands.Register();
            var target = new Target(Paths("cn=PC1,ou=Sales"), false, null);
            var rows = new ExecutionResultList { new ExecutionResult(target.ADComputers.Single()) };

            // An unknown command makes the run fail, and the handler in Run marks the unfinished
            // row Failed.
            Run(target, "Invoke-AdxUIMissing", rows);

            Assert.Equal(ExecutionResultStatus.Failed, rows.Single().Status);
        }

        /// <summary>As the execution page starts it: the command on the computers, failures marking the rows.</summary>
        private static void Run(Target target, string command, ExecutionResultList rows)
        {
            using (var stopped = new ManualResetEventSlim())
            {
                var executor = new PowerShellHostExecutor(AdxUITestCommands.SnapIn, command);
                // This takes the same lock as the feedback handler.
                executor.ExecutionFailed += (sender, e) => { lock (rows) rows.SetNonCompletedToFailed(); };
                executor.ExecutionStopped += (sender, e) => stopped.Set();
                executor.Start(target.ADComputers);
                // The test fails if the run has not stopped within 30 seconds.
                Assert.True(stopped.Wait(30000));
            }
        }
    }
}
