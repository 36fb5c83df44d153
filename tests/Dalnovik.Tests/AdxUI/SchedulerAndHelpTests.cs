/*
 * Tests three Adx UI helpers that work with files. Scheduler builds a PowerShell script and writes
 * it before creating a task. Advertisement reads ProductAd.ini next to the UI assembly.
 * PowerShellHelpParser reads MAML help from the "-help.xml" file beside a command assembly. Each
 * test works in a temporary folder or deletes its file in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalnovik.Adx.UI;
using Xunit;

namespace Dalnovik.Tests.AdxUI
{
    public class SchedulerAndHelpTests
    {
        [Fact]
        public void TheScheduledScriptLoadsTheSnapInsRunsTheCommandAndLogsWhenALogIsGiven()
        {
            using (var folder = new TestFolder())
            {
                // The arguments are the command name, the target line, the command line and the
                // snap-ins the script must load.
                var scheduler = new Scheduler("Invoke-AdxUITest", "Get-CaltafenADComputer -group:'Admins' -Recurse", "Invoke-AdxUITest -Force",
                    new List<string> { "Caltafen.Adx", AdxUITestCommands.SnapIn });
                Assert.True(Scheduler.IsSchedulingSupported);
                // The script loads the snap-ins, joined by commas and with -ErrorAction:0, and
                // then pipes the target into the command. Each line ends in CRLF.
                Assert.EndsWith("\r\nAdd-PSSnapIn Caltafen.Adx,Dalnovik.Tests.Adx -ErrorAction:0\r\nGet-CaltafenADComputer -group:'Admins' -Recurse | Invoke-AdxUITest -Force\r\n", scheduler.Script);

                scheduler.LogPath = folder.File("run.log");
                // With a LogPath, all output streams are appended with *>> to the single-quoted
                // log path.
                Assert.EndsWith("\r\nGet-CaltafenADComputer -group:'Admins' -Recurse | Invoke-AdxUITest -Force *>> '" + folder.File("run.log") + "'\r\n", scheduler.Script);

                // The script is written, then the Task Scheduler (COM) is Windows only.
                scheduler.ScriptPath = folder.File("run.ps1");
                // Any exception type is accepted. What matters is that the script file already
                // holds the script.
                Assert.ThrowsAny<Exception>(() => scheduler.CreateTask());
                Assert.Equal(scheduler.Script, File.ReadAllText(scheduler.ScriptPath));
            }
        }

        [Fact]
        public void ProductAdIniBesideTheProgramGivesTheAdvertisement()
        {
            // The ini file must sit in the folder of the UI assembly.
            var ini = Path.Combine(Path.GetDirectoryName(typeof(Target).Assembly.Location), "ProductAd.ini");
            try
            {
                // This needs no ProductAd.ini to exist yet, and without one there is no
                // advertisement.
                Assert.Null(Advertisement.GetAdvertisement());

                File.WriteAllLines(ini, new[] { "Try the full edition", "https://www.example.com/buy", "Line 1", "Line 2" });
                var advertisement = Advertisement.GetAdvertisement();
                Assert.Equal(("Try the full edition", "https://www.example.com/buy", "Line 1\nLine 2"), (advertisement.Message, advertisement.Url.ToString(), advertisement.Help));

                // A second line that is not a URL gives no advertisement at all.
                File.WriteAllLines(ini, new[] { "Try the full edition", "no address" });
                Assert.Null(Advertisement.GetAdvertisement());
            }
            finally
            {
                // Deleting the file in finally keeps it from leaking into other tests.
                File.Delete(ini);
            }
        }

        [Fact]
        public void TheHelpFileBesideTheCommandAssemblyGivesEachCommandsDescriptionAndParameterHelp()
        {
            using (var folder = new TestFolder())
            {
                // Commands.dll is never created. Only the help path, the assembly path plus
                // "-help.xml", is used.
                var assembly = folder.File("Commands.dll");
                // Stop's name is padded with spaces. Test's description is empty, and Start is
                // absent.
                File.WriteAllText(assembly + "-help.xml", @"<?xml version=""1.0"" encoding=""utf-8""?>
<helpItems xmlns=""http://msh"" schema=""maml"">
  <command:command xmlns:maml=""http://schemas.microsoft.com/maml/2004/10"" xmlns:command=""http://schemas.microsoft.com/maml/dev/command/2004/10"">
    <command:details>
      <command:name> Stop-AdxUITest </command:name>
      <maml:description><maml:para>Synopsis</maml:para></maml:description>
    </command:details>
    <maml:description><maml:para>Stops.</maml:para></maml:description>
  </command:command>
  <command:command xmlns:maml=""http://schemas.microsoft.com/maml/2004/10"" xmlns:command=""http://schemas.microsoft.com/maml/dev/command/2004/10"">
    <command:details>
      <command:name>Test-AdxUITest</command:name>
      <maml:description><maml:para>Synopsis</maml:para></maml:description>
    </command:details>
    <maml:description />
    <command:parameters />
  </command:command>
  <command:command xmlns:maml=""http://schemas.microsoft.com/maml/2004/10"" xmlns:command=""http://schemas.microsoft.com/maml/dev/command/2004/10"">
    <command:details>
      <command:name>Invoke-AdxUITest</command:name>
      <maml:description><maml:para>Synopsis</maml:para></maml:description>
    </command:details>
    <maml:description>
      <maml:para>Runs the test.</maml:para>
      <maml:para>On each computer.</maml:para>
    </maml:description>
    <command:parameters>
      <command:parameter>
        <maml:name>Message</maml:name>
        <maml:description><maml:para>The text.</maml:para></maml:description>
      </command:parameter>
      <command:parameter>
        <maml:name>Count</maml:name>
        <maml:description>
          <maml:para>How often.</maml:para>
          <maml:para>At least once.</maml:para>
        </maml:description>
      </command:parameter>
    </command:parameters>
  </command:command>
</helpItems>");
                var parser = new PowerShellHelpParser();

                var help = parser.GetCmdletHelpInfo(assembly, "Invoke-AdxUITest");

                var blankLine = Environment.NewLine + Environment.NewLine;
                // Paragraphs are joined by a blank line, two Environment.NewLine, both in the
                // description and in each parameter's help.
                Assert.Equal(("Runs the test." + blankLine + "On each computer.", "The text.", "How often." + blankLine + "At least once."), (help.Description, help["Message"], help["Count"]));
                // The padded name still matches, so names are compared after trimming.
                Assert.Equal("Stops.", parser.GetCmdletHelpInfo(assembly, "Stop-AdxUITest").Description);
                // A command missing from the file and one with an empty description both give an
                // empty string.
                Assert.Equal(string.Empty, parser.GetCmdletHelpInfo(assembly, "Start-AdxUITest").Description);
                Assert.Equal(string.Empty, parser.GetCmdletHelpInfo(assembly, "Test-AdxUITest").Description);
            }
        }
    }
}
