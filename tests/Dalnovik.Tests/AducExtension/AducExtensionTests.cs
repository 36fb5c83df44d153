/*
 * Exercises the ADUC context-menu extensions end to end. Commands are written under CommandsRoot
 * in the registry and read back through private methods reached by reflection; menus are queried
 * and clicked through IContextMenu; InstallUtil registers the extensions as COM classes. A
 * recording event log is installed per test and catches the extension's warnings, which several
 * tests use as their only evidence. Select writes the selection field directly and
 * ClickedExtension pre-fills MenuItems, so no data object or real menu is needed. The click test
 * runs a shell script made executable with chmod, so it needs sh, chmod and mv on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Dalnovik.Diagnostics;
using DalnoVik.AducExtension;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.AducExtension
{
    /// <summary>
    /// The ADUC menu extension driven through IShellExtInit and IContextMenu as MMC drives it. Reading the
    /// selection (RegisterClipboardFormat) and inserting menu items are user32 calls that fail here, so the
    /// selection is set into the extension, and a tried insert shows as the warning QueryContextMenu logs.
    /// Tracer and the event log are process-wide, hence the collection.
    /// </summary>
    [Collection("Tracer")]
    public class AducExtensionTests : IDisposable
    {
        /// <summary>
        /// Register appends its path to this root: "\User\Remote Admin" gives
        /// ...Commands\User\Remote Admin, while "" writes to the root itself, where the Debug value
        /// lives.
        /// </summary>
        private const string CommandsRoot = @"Software\Dalnovik\Caltafen Aduc Commands";
        /// <summary>
        /// Covers both instance and static non-public members, so one flag set reaches the
        /// selectedObjects field, the instance method GetAllMenuItems and the static helpers.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test starts with an empty
        /// list.
        /// </summary>
        private readonly List<string> warnings = new List<string>();

        public AducExtensionTests()
        {
            // Warnings logged anywhere in the process during the test land in the list; Dispose
            // unhooks it so a later test's log is not fed this list.
            Logger.InitializeLogging(new RecordingEventLog(warnings));
        }

        public void Dispose()
        {
            Logger.InitializeLogging((IEventLog)null);
        }

        /// <summary>
        /// Keeps only warnings; information and error messages are dropped, so assertions can match
        /// against warnings alone.
        /// </summary>
        private sealed class RecordingEventLog : IEventLog
        {
            private readonly List<string> warnings;
            public RecordingEventLog(List<string> warnings) { this.warnings = warnings; }
            public void WriteInformation(string source, string message, int id) { }
            public void WriteWarning(string source, string message, int id) { warnings.Add(message); }
            public void WriteError(string source, string message, int id) { }
        }

        /// <summary>A computer extension whose menu already holds the clicked command at offset 0.</summary>
        private sealed class ClickedExtension : CaltafenComputerAducMenuExtension
        {
            /// <summary>
            /// Key 0 is the command offset; the click test passes a null verb, which IContextMenu
            /// reads as offset 0, so this command is the one run.
            /// </summary>
            public ClickedExtension(CaltafenAducCommand command) { MenuItems.Add(0, command); }
        }

        /// <summary>
        /// namesAndValues alternates name and value: ("CommandText", "Update", "Singleton", 0)
        /// writes two values. An int becomes a DWORD and a string a text value. An odd count throws
        /// at i + 1. CreateSubKey creates any missing parent keys.
        /// </summary>
        private static void Register(RegistryKey hive, string path, params object[] namesAndValues)
        {
            using (var key = hive.CreateSubKey(CommandsRoot + path))
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
        }

        /// <summary>
        /// Sets the selection without a data object. The generic return keeps the derived type, so
        /// callers can chain it into a typed variable.
        /// </summary>
        private static T Select<T>(T extension, params string[] paths) where T : CaltafenAducMenuExtensionBase
        {
            typeof(CaltafenAducMenuExtensionBase).GetField("selectedObjects", Private).SetValue(extension, new List<string>(paths));
            return extension;
        }

        [Fact]
        public void ReadsTheCommandsOfMachineAndUserWithTheLanguageSubkeyFirst()
        {
            // The 1031 subkey below overrides CommandText and adds HelpText; with de-DE set as the
            // UI culture, the test expects those texts to win over the parent key's.
            Register(Registry.LocalMachine, @"\User\Remote Admin", "AssemblyToExecute", "/opt/Adx.exe", "CommandText", "Remote Admin...", "SpecialTag", "Main", "UseArgumentFile", 1, "Singelton", 1);
            Register(Registry.LocalMachine, @"\User\Remote Admin\1031", "CommandText", "Fernwartung...", "HelpText", "Hilfe");
            // Has no AssemblyToExecute, so it is expected to be skipped with a warning; that is
            // why the machine hive still yields a single command.
            Register(Registry.LocalMachine, @"\User\No program", "CommandText", "Broken");
            // Sets both Singleton 0 and Singelton 1. The expected false shows Singleton wins when
            // both exist, while on the machine key Singelton alone gives true.
            Register(Registry.CurrentUser, @"\User\Pinned", "AssemblyToExecute", "/opt/ps.exe", "CommandText", "Update", "SeparateProcess", 1, "Singleton", 0, "Singelton", 1);
            var getAllMenuItems = typeof(CaltafenAducMenuExtensionBase).GetMethod("GetAllMenuItems", Private);
            var extension = new CaltafenUserAducMenuExtension();
            // CurrentUICulture belongs to the thread and would leak into later tests, so it is
            // restored in finally.
            var language = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            try
            {
                var machine = Assert.Single((List<CaltafenAducCommand>)getAllMenuItems.Invoke(extension, new object[] { Registry.LocalMachine }));
                var user = Assert.Single((List<CaltafenAducCommand>)getAllMenuItems.Invoke(extension, new object[] { Registry.CurrentUser }));

                Assert.Equal(("/opt/Adx.exe", "Fernwartung...", "Hilfe", "Main", true, false, true),
                    (machine.Assembly, machine.Command, machine.HelpText, machine.CommandParameter, machine.UseArgumentFile, machine.SeparateProcess, machine.Singleton));
                // Values left out come back as empty strings and false, not null.
                Assert.Equal(("/opt/ps.exe", "Update", "", "", false, true, false),
                    (user.Assembly, user.Command, user.HelpText, user.CommandParameter, user.UseArgumentFile, user.SeparateProcess, user.Singleton));
                // The key name is matched in quotes and without regard to case, and the warning
                // must also name the missing value.
                Assert.Contains(warnings, w => w.IndexOf("'No program'", StringComparison.OrdinalIgnoreCase) >= 0 && w.Contains("AssemblyToExecute"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = language;
            }
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void OffersASingletonCommandOnlyForOneSelectedObject(int selected, bool offered)
        {
            Register(Registry.CurrentUser, @"\Domain\Properties", "AssemblyToExecute", "/opt/Adx.exe", "CommandText", "Properties", "Singleton", 1);
            IContextMenu menu = Select(new CaltafenDomainAducMenuExtension(), Enumerable.Range(1, selected).Select(i => "LDAP://DC=test" + i).ToArray());

            // Arguments are menu handle 0, insert position 0 and command ids 100 to 200. The
            // return is 1 whether or not the item is offered, so only the warning below tells the
            // cases apart.
            Assert.Equal(1, menu.QueryContextMenu(0, 0, 100, 200, 0));
            // InsertMenu fails here, so a warning naming it appears only when an insert was tried:
            // with 1 object the singleton command is tried; with 2 it is left out.
            Assert.Equal(offered, warnings.Any(w => w.Contains("QueryContextMenu") && w.Contains("InsertMenu")));
        }

        [Fact]
        public void ReadsTheSelectedPathsFromTheDsObjectNamesFormat()
        {
            var objects = new[] { ("LDAP://CN=PC1,DC=test", "computer"), ("LDAP://OU=Sales,DC=test", "organizationalUnit") };
            // clsidNamespace (16 bytes) and cItems, then per object dwFlags, dwProviderFlags, offsetName, offsetClass.
            int header = 20 + 16 * objects.Length;
            // Each name and class is UTF-16 with its own terminating null, packed straight after
            // the header.
            var strings = Encoding.Unicode.GetBytes(string.Concat(objects.Select(o => o.Item1 + "\0" + o.Item2 + "\0")));
            IntPtr block = Marshal.AllocHGlobal(header + strings.Length);
            try
            {
                // AllocHGlobal does not zero memory, so the header is cleared; the GUID and both
                // flag fields of each object stay zero.
                Marshal.Copy(new byte[header], 0, block, header);
                Marshal.Copy(strings, 0, block + header, strings.Length);
                // cItems follows the 16-byte GUID.
                Marshal.WriteInt32(block, 16, objects.Length);
                for (int i = 0, offset = header; i < objects.Length; offset += strings.Length / objects.Length, i++)
                {
                    Marshal.WriteInt32(block, 28 + 16 * i, offset);
                    // The class follows the name plus its null, at 2 bytes per char. The first
                    // name has 21 chars, so its class starts 44 bytes after offset 52, at 96.
                    Marshal.WriteInt32(block, 32 + 16 * i, offset + 2 * (objects[i].Item1.Length + 1));
                }

                // Static, so the target is null. Only the names are expected back, in block order;
                // the class strings are not returned.
                var read = typeof(CaltafenAducMenuExtensionBase).GetMethod("GetSelectedObjectsFromDataObjectPointer", Private).Invoke(null, new object[] { block });
                Assert.Equal(objects.Select(o => o.Item1), (List<string>)read);
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }

        [Fact]
        public void InitializeWithoutADataObjectLogsAWarningAndTracesWhenDebugIsSet()
        {
            var traceFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnovik", "JalvoTec.log");
            // Debug is written at the commands root of the machine hive; the test expects it to
            // switch tracing on before Initialize logs anything.
            Register(Registry.LocalMachine, "", "Debug", 1);
            try
            {
                ((IShellExtInit)new CaltafenGroupAducMenuExtension()).Initialize(IntPtr.Zero, IntPtr.Zero, 0);
            }
            finally
            {
                // Tracer is process-wide; turning it off in finally keeps later tests from tracing
                // even when Initialize throws.
                Tracer.Enabled = false;
            }

            Assert.Contains(warnings, w => w.Contains("IShellExtInit.Initialize") && w.Contains("lpdobj"));
            // Reads with the tracer's own encoding so the text matches what was written.
            Assert.Contains("lpdobj", File.ReadAllText(traceFile, Tracer.Encoding));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AClickStartsTheProgramWithTheSpecialTagAndTheSelectedPaths(bool useArgumentFile)
        {
            using (var folder = new TestFolder())
            {
                string program = folder.File("Adx.exe"), received = folder.File("arguments");
                // The script writes each argument on its own line to a temporary file, then
                // renames it. The result file therefore appears only once complete, and the poll
                // below never reads half of it.
                File.WriteAllText(program, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"" + received + ".tmp\" && mv \"" + received + ".tmp\" \"" + received + "\"\n");
                Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
                // The first path holds a space and double quotes, so it arrives as one line only
                // if quoting survives the launch.
                var paths = new[] { "LDAP://CN=PC \"1\",DC=test", "LDAP://CN=PC2,DC=test" };
                IContextMenu menu = Select(new ClickedExtension(new CaltafenAducCommand { Assembly = program, CommandParameter = "Main", UseArgumentFile = useArgumentFile, SeparateProcess = true }), paths);

                // cbSize must match the structure size. A null verb selects command offset 0.
                var click = new INVOKECOMMANDINFO { cbSize = (uint)Marshal.SizeOf(typeof(INVOKECOMMANDINFO)), verb = IntPtr.Zero };
                IntPtr pointer = Marshal.AllocHGlobal((int)click.cbSize);
                try
                {
                    // false because the fresh block holds no earlier structure whose fields would
                    // need freeing.
                    Marshal.StructureToPtr(click, pointer, false);
                    menu.InvokeCommand(pointer);
                }
                finally
                {
                    Marshal.FreeHGlobal(pointer);
                }

                // Waits up to 100 × 100 ms, 10 seconds; if the file never appears, ReadAllLines
                // throws and the test fails.
                for (int i = 0; i < 100 && !File.Exists(received); i++)
                    Thread.Sleep(100);
                var arguments = File.ReadAllLines(received);
                if (useArgumentFile)
                {
                    var argumentFile = Assert.Single(arguments);
                    Assert.Matches("^@\".+\"$", argumentFile);
                    // The sole argument has the form @"path". Substring(2, Length - 3) strips @"
                    // and the closing quote: @"/t/a" gives /t/a. The file holds one argument per
                    // line in UTF-8 and is deleted afterwards.
                    arguments = File.ReadAllLines(argumentFile.Substring(2, argumentFile.Length - 3), Encoding.UTF8);
                    File.Delete(argumentFile.Substring(2, argumentFile.Length - 3));
                }
                // Either way the program must see the special tag first, then each selected path
                // in order.
                Assert.Equal(new[] { "Main" }.Concat(paths), arguments);
            }
        }

        /// <summary>
        /// The 32-bit console is restarted as the 64-bit one with this process's arguments; the
        /// program path (the first element of GetCommandLineArgs) is no argument of it.
        /// </summary>
        [Fact]
        public void TheRestartIn64BitModePassesOnTheArgumentsWithoutTheProgramPath()
        {
            var buildArguments = typeof(CaltafenAducMenuExtensionBase).GetMethod("BuildArgumentsToMmcExe", Private);

            // The expected string joins the arguments with single spaces, unquoted, and appends
            // -64 last.
            Assert.Equal(string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Concat(new[] { "-64" })), buildArguments.Invoke(null, null));
        }

        /// <summary>
        /// InstallUtil runs in this process: Mono's registry caches keys per process, so a second
        /// process's writes would not be seen here.
        /// </summary>
        private static int RunInstallUtil(params string[] arguments)
        {
            return InstallUtil.Program.Main(arguments);
        }

        [Fact]
        public void InstallUtilRegistersTheFiveExtensionsAsComClassesAndUninstallRemovesThem()
        {
            using (var folder = new TestFolder())
            {
                // Both DLLs are copied so the registered CodeBase is the copy's path, and
                // Dalnovik.dll sits beside the extension DLL.
                foreach (var dll in new[] { "Dalnovik.AducExtension.dll", "Dalnovik.dll" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), folder.File(dll));
                var assembly = folder.File("Dalnovik.AducExtension.dll");
                // Index i adds 4 to the last digit: Computer ends in E4, User E5, Ou E6, Group E7,
                // Domain E8.
                var classes = new[] { "Computer", "User", "Ou", "Group", "Domain" }
                    .Select((name, i) => (Clsid: "{F27DE543-395D-4151-8E7D-834F06200AE" + (4 + i) + "}", Name: "DalnoVik.AducExtension.Caltafen" + name + "AducMenuExtension")).ToArray();

                // Exit code 0 is expected for success; the install log goes into the throwaway
                // folder.
                Assert.Equal(0, RunInstallUtil("/LogFile=" + folder.File("install.log"), assembly));
                foreach (var component in classes)
                {
                    // The default value names mscoree.dll as the in-process server. Assembly is
                    // expected to equal the full name of the already loaded extension assembly,
                    // since the copy is the same build.
                    using (var server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + component.Clsid + @"\InprocServer32"))
                        Assert.Equal(("mscoree.dll", component.Name, typeof(CaltafenUserAducMenuExtension).Assembly.FullName, assembly),
                            ((string)server.GetValue(null), (string)server.GetValue("Class"), (string)server.GetValue("Assembly"), (string)server.GetValue("CodeBase")));
                    using (var category = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + component.Clsid + @"\Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}"))
                        Assert.NotNull(category);
                }

                Assert.Equal(0, RunInstallUtil("/u", assembly));
                // Uninstall must leave none of the five CLSIDs behind; names are compared without
                // regard to case.
                using (var clsids = Registry.ClassesRoot.OpenSubKey("CLSID"))
                    Assert.Empty(clsids.GetSubKeyNames().Intersect(classes.Select(c => c.Clsid), StringComparer.OrdinalIgnoreCase));
            }
        }
    }
}
