/*
 * Tests how PinnedCommandManager stores pins in the registry. Saving a current-user pin writes its
 * display name and full command line under PinnedRoot, plus one ADUC menu entry per extension
 * point. Loading parses that line back into a command and a target. Setting AllUsers and saving
 * again moves the pin out of the current-user hive, and deleting removes the pin and its menu
 * entries. A pin whose line fails to parse is left out when pins are loaded.
 */
using System.Linq;
using Dalnovik.Adx.UI;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.AdxUI
{
    [Collection("Tracer")]
    public class PinnedCommandTests
    {
        private const string PinnedRoot = @"Software\Dalnovik\Caltafen Adx\PinnedCommands";
        private const string AducRoot = @"Software\Dalnovik\Caltafen Aduc Commands\";
        /// <summary>
        /// A saved pin gets a menu entry under each of these four ADUC extension points.
        /// </summary>
        private static readonly string[] ExtensionPoints = { "Computer", "Domain", "OU", "Group" };

        [Fact]
        public void APinIsSavedWithItsMenuEntriesLoadedBackMovedToAllUsersAndDeleted()
        {
            var command = new CommandInstance(AdxUITestCommands.Definition());
            command.ParameterInstances.Single(p => p.Name == "Message").ParameterValue = "Good morning";
            // The target has no paths, recurses, and names a property file with an apostrophe to
            // test quoting.
            var pin = new PinnedCommand("Greet", command, new Target(null, true, "/data/it's.csv"));
            // The file is single-quoted with its apostrophe doubled. Only the changed Message
            // appears after the pipe.
            const string line = "Get-CaltafenADComputer -Recurse -CustomPropertyFile:'/data/it''s.csv' | Invoke-AdxUITest -Message:\"Good morning\"";

            PinnedCommandManager.SavePinnedCommand(pin);

            // Each pin's key is named by its Id.
            using (var key = Registry.CurrentUser.OpenSubKey(PinnedRoot + "\\" + pin.Id))
                Assert.Equal(("Greet", line), (key.GetValue("DisplayName"), key.GetValue("CommandLine")));
            // Every menu entry holds the UI assembly's path, the display name and the full line.
            // Singleton is expected as 0, and UseArgumentFile and SeparateProcess as 1.
            foreach (var point in ExtensionPoints)
                using (var key = Registry.CurrentUser.OpenSubKey(AducRoot + point + "\\" + pin.Id))
                    Assert.Equal((typeof(Target).Assembly.Location, "Greet", 0, line, 1, 1),
                        (key.GetValue("AssemblyToExecute"), key.GetValue("CommandText"), key.GetValue("Singleton"), key.GetValue("SpecialTag"), key.GetValue("UseArgumentFile"), key.GetValue("SeparateProcess")));

            // Other pins may exist in the registry, so this pin is picked by Id.
            var loaded = PinnedCommandManager.LoadPinnedCommands().Single(p => p.Id == pin.Id);
            // The loaded command line holds only the command part. Recurse and the file name are
            // read back into the Target.
            Assert.Equal(("Greet", false, "Invoke-AdxUITest -Message:\"Good morning\"", true, "/data/it's.csv"),
                (loaded.Name, loaded.AllUsers, loaded.CommandInstance.PowerShellCommandLine, loaded.Target.Recurse, loaded.Target.CustomPropertyFile));

            loaded.AllUsers = true;
            PinnedCommandManager.SavePinnedCommand(loaded);

            // After saving as all users, neither the current-user pin key nor its Computer menu
            // entry remains.
            Assert.Null(Registry.CurrentUser.OpenSubKey(PinnedRoot + "\\" + pin.Id));
            Assert.Null(Registry.CurrentUser.OpenSubKey(AducRoot + "Computer\\" + pin.Id));
            // An all-users pin shows "(All users)" as its type.
            Assert.Equal("(All users)", PinnedCommandManager.LoadPinnedCommands().Single(p => p.Id == pin.Id).TypeDisplayName);

            PinnedCommandManager.DeletePinnedCommand(loaded, PinnedRoot);

            Assert.DoesNotContain(PinnedCommandManager.LoadPinnedCommands(), p => p.Id == pin.Id);
            // After deletion, no extension point keeps a menu entry under HKEY_LOCAL_MACHINE.
            Assert.All(ExtensionPoints, point => Assert.Null(Registry.LocalMachine.OpenSubKey(AducRoot + point + "\\" + pin.Id)));
        }

        [Fact]
        public void APinWhoseLineDoesNotParseIsLeftOutOfTheList()
        {
            // A fixed key name for a pin that is written by hand.
            const string broken = "{8D3E6A55-0B7A-4C57-9C51-6A1C1F0D2E01}";
            using (var key = Registry.CurrentUser.CreateSubKey(PinnedRoot + "\\" + broken))
            {
                key.SetValue("DisplayName", "Broken");
                // The quote after -name: is never closed, so this line cannot be parsed.
                key.SetValue("CommandLine", "Get-CaltafenADComputer -name:'PC1 | Invoke-AdxUITest");
            }
            var pin = new PinnedCommand("Kept", new CommandInstance(AdxUITestCommands.Definition()), new Target(null, false, null));
            PinnedCommandManager.SavePinnedCommand(pin);
            try
            {
                // Only these two pins are considered, and only Kept survives loading.
                Assert.Equal(new[] { "Kept" }, PinnedCommandManager.LoadPinnedCommands().Where(p => p.Id == pin.Id || p.Name == "Broken").Select(p => p.Name));
            }
            finally
            {
                // Both keys are removed even if the assertion fails, so later runs start clean.
                Registry.CurrentUser.DeleteSubKeyTree(PinnedRoot + "\\" + broken);
                PinnedCommandManager.DeletePinnedCommand(pin, PinnedRoot);
            }
        }
    }
}
