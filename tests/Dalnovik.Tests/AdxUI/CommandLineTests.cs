/*
 * Tests the PowerShell command-line handling behind pinned commands. It checks which lines Parser
 * accepts and how they print back, and which forms throw InvalidPowerShellCmdLineException. It
 * also checks that a CommandInstance writes only its changed values, quoted and escaped, and
 * parses back to the same line. Two reflection-based checks cover GetLabel's access keys and the
 * order in which CommandLoader loads the registered commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dalnovik.Adx.UI;
using Dalnovik.Adx.UI.Properties;
using Dalnovik.Adx.UI.PowerShellParser;
using Xunit;

namespace Dalnovik.Tests.AdxUI
{
    [Collection("Tracer")]
    public class CommandLineTests
    {
        /// <summary>
        /// A null expected value means the line must print back unchanged. Single-quoted names keep
        /// their quotes, with '' inside. The property file prints unquoted, with '' collapsed to '.
        /// Inside double quotes, "" and `" both give a quote, `` gives a backtick and `$ gives $. A
        /// list item with a space, "b c", stays quoted.
        /// </summary>
        [Theory]
        // 011's pinned commands.
        [InlineData("Get-CaltafenADComputer -Recurse | Update-CaltafenGroupPolicy", null)]
        // Target: names in single quotes with '' for a quote, and the property file.
        [InlineData("Get-CaltafenADComputer -name:'PC1', 'O''Brien' -Recurse -CustomPropertyFile:'C:\\It''s.csv' | Stop-CaltafenComputer",
                    "Get-CaltafenADComputer -name:'PC1', 'O''Brien' -Recurse -CustomPropertyFile:C:\\It's.csv | Stop-CaltafenComputer")]
        // ParameterDefinition: double quotes with "" and ` escapes, lists, negative numbers, switches, UTF-8.
        [InlineData("Get-CaltafenADComputer | Restart-CaltafenComputer -Message:\"Grüße \"\"all\"\" `\"now`\" ``x `$y\" -WarningTime:-5 -DhcpServer:a,\"b c\" -ForceCloseApplications",
                    "Get-CaltafenADComputer | Restart-CaltafenComputer -Message:Grüße \"all\" \"now\" `x $y -WarningTime:-5 -DhcpServer:a,\"b c\" -ForceCloseApplications")]
        public void TheCommandLinesThatThePinsHoldParseIntoTheirCalls(string line, string parsed)
        {
            Assert.Equal(parsed ?? line, Parser.ParsePowerShellCommandLine(line).ToString());
        }

        /// <summary>
        /// Refused forms: an unclosed quote, a pipe without spaces around it, a value separated
        /// from its parameter by a space instead of a colon, and an empty line.
        /// </summary>
        [Theory]
        [InlineData("Get-CaltafenADComputer -name:'PC1")]
        [InlineData("Get-CaltafenADComputer|Stop-CaltafenComputer")]
        [InlineData("Get-CaltafenADComputer -name PC1")]
        [InlineData("")]
        public void OtherFormsAreRefused(string line)
        {
            Assert.Throws<InvalidPowerShellCmdLineException>(() => Parser.ParsePowerShellCommandLine(line));
        }

        [Fact]
        public void TheCommandLineHoldsTheChangedValuesQuotedAndParsesBackIntoTheSameValues()
        {
            var definition = AdxUITestCommands.Definition();
            var command = new CommandInstance(definition);
            // With no value changed, the line holds only the command name.
            Assert.Equal("Invoke-AdxUITest", command.PowerShellCommandLine);

            // Count is set to "3", equal to its default of 3, and the expected line leaves it out.
            // Force as true prints as a bare switch.
            var values = new Dictionary<string, object>
            {
                { "Message", "Say \"hi\" at 10:00 `now`" },
                { "Count", "3" },
                { "Servers", new[] { "dhcp1", "dhcp2" } },
                { "Force", true },
                { "Path", @"\\PC1\C$\My Tools\run.exe" }
            };
            foreach (var parameter in command.ParameterInstances.Where(p => values.ContainsKey(p.Name)))
                parameter.ParameterValue = values[parameter.Name];

            // Message is quoted, with "" for each quote and `` for each backtick. Path is quoted
            // because of its space, and its $ is written as `$. The list prints as dhcp1,dhcp2.
            const string line = "Invoke-AdxUITest -Message:\"Say \"\"hi\"\" at 10:00 ``now``\" -Servers:dhcp1,dhcp2 -Force -Path:\"\\\\PC1\\C`$\\My Tools\\run.exe\"";
            Assert.Equal(line, command.PowerShellCommandLine);
            // The lower-case "force" still matches the Force switch.
            Assert.True(command.HasSwitch("force"));

            // The parsed result is indexed per command in the pipeline. Index 1 is the command
            // after the Get-CaltafenADComputer target.
            var parsedBack = new CommandInstance(definition, Parser.ParsePowerShellCommandLine("Get-CaltafenADComputer | " + line)[1]);
            Assert.Equal(line, parsedBack.PowerShellCommandLine);
        }

        [Fact]
        public void ParameterLabelsTakeAnAccessKeyThatTheWindowsDoNotUse()
        {
            // As ExecutionController.LabelChars reads the resource.
            var used = new List<string>(Resources.UnavaliableLabelChars.ToUpperInvariant().Split(','));
            // GetLabel is private and static, so it is called by reflection with a name and the
            // list of used characters.
            var getLabel = typeof(CommandDefinition).GetMethod("GetLabel", BindingFlags.NonPublic | BindingFlags.Static);

            var labels = new[] { "Name", "Servers", "Message", "Sense" }.Select(n => (string)getLabel.Invoke(null, new object[] { n, used }));

            // The "_" in each expected label marks the letter chosen as access key. For Name that
            // is m, and for Sense it is the first letter.
            Assert.Equal(new[] { "Na_me", "Ser_vers", "Messa_ge", "_Sense" }, labels);
        }

        [Fact]
        public void TheCommandsThatTheSnapInInstallerRegisteredAreLoadedInDisplayNameOrder()
        {
            AdxUITestCommands.Register();

            // A new CommandLoader reads the registry afresh, instead of using the Instance that
            // other tests may already have filled.
            var definitions = new CommandLoader().CommandDefinitions;

            var command = definitions.Single(c => c.Name == AdxUITestCommands.Name);
            // SupportsUsers is false because the attribute leaves it unset.
            // SupportsCustomComputerProperties is true from
            // SupportsAdditionalADComputerProperties.
            Assert.Equal(("Adx UI test", AdxUITestCommands.SnapIn, typeof(InvokeAdxUITestCommand).Assembly.Location, true, false, true),
                (command.DisplayName, command.SnapIn, command.AssemblyPath, command.SupportsMultipleSelection, command.SupportsUsers, command.SupportsCustomComputerProperties));
            // The installer test's command is loaded too, with its SupportsUsers flag.
            Assert.True(definitions.Single(c => c.Name == "Test-AdxInstallerCommand").SupportsUsers);
            // Display names must already be in case-insensitive ordinal order.
            Assert.Equal(definitions.Select(c => c.DisplayName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase), definitions.Select(c => c.DisplayName));
        }
    }
}
