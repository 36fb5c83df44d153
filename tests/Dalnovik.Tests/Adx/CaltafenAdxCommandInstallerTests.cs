/*
 * Checks that CaltafenAdxCommandInstaller registers the test assembly as a PowerShell snap-in and
 * registers its GpUpdateCommand command for the Adx UI under HKEY_LOCAL_MACHINE, and that
 * uninstalling removes both keys. The assembly-level PowerShellSnapIn attribute and the empty
 * TestAdxInstallerCommand give the installer something to find. CreateInstaller builds the
 * installer chain as InstallUtil would. AdxUITestCommands.Register shares it, which is why those
 * tests run in the same collection.
 */
using System.Collections;
using System.Configuration.Install;
using System.Management.Automation;
using Dalnovik.Adx;
using Dalnovik.Installer;
using Microsoft.Win32;
using Xunit;

// The test assembly stands as a snap-in with one command, for the installer to register.
[assembly: PowerShellSnapIn("Dalnovik.Tests.Adx", "Test snap-in", "Dalnovik", "1.0")]

namespace Dalnovik.Tests.Adx
{
    /// <summary>
    /// Only the attributes matter here. SupportsUsers = true is expected in the registry as 1.
    /// SupportsAdditionalADComputerProperties is not set, and the expected
    /// SupportsCustomComputerProperties value is 0.
    /// </summary>
    [Cmdlet("Test", "AdxInstallerCommand")]
    [GpUpdateCommand(DisplayName = "Test command", SupportsMultiSelect = true, SupportsUsers = true)]
    public class TestAdxInstallerCommand : PSCmdlet
    {
    }

    // The Adx UI's tests register this assembly's commands too, and uninstalling them here would pull them away.
    [Collection("Tracer")]
    public class CaltafenAdxCommandInstallerTests
    {
        /// <summary>
        /// The snap-in key is named after the name in the PowerShellSnapIn attribute.
        /// </summary>
        private const string SnapInKey = @"Software\Microsoft\PowerShell\1\PowerShellSnapIns\Dalnovik.Tests.Adx";
        /// <summary>
        /// The command key is named by the cmdlet's verb-noun, Test-AdxInstallerCommand.
        /// </summary>
        private const string CommandKey = @"Software\Dalnovik\Caltafen Adx\Commands\Test-AdxInstallerCommand";

        /// <summary>The installer two levels under a TransactedInstaller, as InstallUtil runs it.</summary>
        internal static CaltafenAdxCommandInstaller CreateInstaller(string assemblyPath)
        {
            // The installer reads the assembly to register from the "assemblypath" parameter of
            // this shared context.
            var context = new InstallContext();
            context.Parameters["assemblypath"] = assemblyPath;
            var installer = new CaltafenAdxCommandInstaller { Context = context };
            var assemblyLevel = new System.Configuration.Install.Installer { Context = context };
            // Adding to Installers links each child to its parent. The returned installer
            // therefore sits two levels below the TransactedInstaller.
            assemblyLevel.Installers.Add(installer);
            new TransactedInstaller { Context = context }.Installers.Add(assemblyLevel);
            return installer;
        }

        [Fact]
        public void InstallRegistersTheSnapInAndItsCommandsForTheUiAndUninstallRemovesThem()
        {
            string path = typeof(TestAdxInstallerCommand).Assembly.Location;

            // An empty Hashtable serves as the saved state, as for a first install.
            CreateInstaller(path).Install(new Hashtable());

            using (var snapIn = Registry.LocalMachine.OpenSubKey(SnapInKey))
                Assert.Equal(path, snapIn.GetValue("ModuleName"));
            using (var command = Registry.LocalMachine.OpenSubKey(CommandKey))
            {
                // The command key stores the assembly path, the full type name and the snap-in
                // name, so the UI can find the command without loading the assembly.
                Assert.Equal(path, command.GetValue("Assembly"));
                Assert.Equal(typeof(TestAdxInstallerCommand).FullName, command.GetValue("TypeName"));
                Assert.Equal("Dalnovik.Tests.Adx", command.GetValue("SnapIn"));
                Assert.Equal(1, command.GetValue("SupportsUsers"));
                Assert.Equal(0, command.GetValue("SupportsCustomComputerProperties"));
            }

            // Uninstalling uses a fresh installer chain with the same path, not the one that
            // installed.
            CreateInstaller(path).Uninstall(new Hashtable());

            Assert.Null(Registry.LocalMachine.OpenSubKey(SnapInKey));
            Assert.Null(Registry.LocalMachine.OpenSubKey(CommandKey));
        }
    }
}
