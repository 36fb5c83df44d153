/*
 * Supplies the computer command that the Adx UI tests run, and helpers that register it and load
 * its definition. InvokeAdxUITestCommand makes one Executor per computer. That executor reports
 * Message as a success, or throws for the computer named FailOn. Register installs the test
 * snap-in through the installer-test helper. Definition calls Register, takes the command from
 * CommandLoader.Instance, and then replaces the definition's private parameter list by reflection
 * with a fixed list.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Dalnovik.Adx;
using Dalnovik.Adx.UI;
using Dalnovik.Tests.Adx;

namespace Dalnovik.Tests.AdxUI
{
    /// <summary>A computer command for the Adx UI: each computer succeeds with Message, except the one named FailOn.</summary>
    [Cmdlet("Invoke", "AdxUITest")]
    [GpUpdateCommand(DisplayName = "Adx UI test", SupportsMultiSelect = true, SupportsAdditionalADComputerProperties = true)]
    public class InvokeAdxUITestCommand : ComputerCommandBase
    {
        /// <summary>
        /// The base constructor gets the log file name. Count starts at 3, which matches the
        /// default given to its ParameterDefinition below.
        /// </summary>
        public InvokeAdxUITestCommand() : base("AdxUITest.log")
        {
            Count = 3;
        }

        [Parameter] public string Message { get; set; }
        [Parameter] public int Count { get; set; }
        [Parameter] public string[] Servers { get; set; }
        [Parameter] public SwitchParameter Force { get; set; }
        /// <summary>
        /// In the fixed definition list, only Path has true as its ninth argument.
        /// </summary>
        [Parameter] [AdxPath] public string Path { get; set; }
        /// <summary>
        /// In the fixed definition list, the eighth argument is false only for FailOn and
        /// ADComputer.
        /// </summary>
        [Parameter] [AdxUI(Visible = false)] public string FailOn { get; set; }

        /// <summary>
        /// The command always allows itself to run and gives no reason.
        /// </summary>
        public override bool CheckIsAllowedToRun(out string reason)
        {
            reason = null;
            return true;
        }

        /// <summary>
        /// Returning true lets the tests run the command in a plain PowerShell host.
        /// </summary>
        public override bool IsAllowedToRunOutsideAdx => true;

        protected override string GetProcessAction(ADComputer computer) => "Test";

        /// <summary>
        /// Each computer gets its own Executor, which keeps the command so it can read Message and
        /// FailOn.
        /// </summary>
        protected override CommandExecutor GetCommandExecutor(ADComputer computer, IThreadedCmdletOutput cmdletOutput) => new Executor(cmdletOutput, computer, this);

        private sealed class Executor : CommandExecutor
        {
            private readonly InvokeAdxUITestCommand _command;

            public Executor(IThreadedCmdletOutput output, ADComputer computer, InvokeAdxUITestCommand command) : base(output, computer)
            {
                _command = command;
            }

            protected override string GenericErrorId => "AdxUITest";

            protected override void Invoke()
            {
                // String == is an exact, case-sensitive comparison. The exception text becomes the
                // failed row's result, "Cannot reach PC2" in TargetAndExecutionTests.
                if (Computer.Name == _command.FailOn)
                    throw new InvalidOperationException("Cannot reach " + Computer.Name);
                WriteUISuccess(_command.Message);
            }
        }
    }

    internal static class AdxUITestCommands
    {
        public const string Name = "Invoke-AdxUITest";
        public const string SnapIn = "Dalnovik.Tests.Adx";

        /// <summary>Registers the test assembly's snap-in and commands, as the snap-in installers do.</summary>
        public static void Register()
        {
            // This runs the same install as the snap-in installer test, so calling it again simply
            // rewrites the same registry keys.
            CaltafenAdxCommandInstallerTests.CreateInstaller(typeof(InvokeAdxUITestCommand).Assembly.Location).Install(new Hashtable());
        }

        /// <summary>
        /// The test command as CommandLoader loads it. Its parameter list would come from LoadParameters, which reads
        /// ExecutionController's LabelChars and BaseTabIndex; ExecutionController has WPF fields and does not load on
        /// Mono, so the definition gets the list LoadParameters makes of the command's properties.
        /// </summary>
        public static CommandDefinition Definition()
        {
            // Registering first lets CommandLoader find the command in the registry.
            Register();
            // Single throws unless exactly one loaded command has this name.
            var definition = CommandLoader.Instance.CommandDefinitions.Single(c => c.Name == Name);
            // The private field name must match CommandDefinition's field, or GetField returns
            // null and SetValue throws. The labels mark access keys with "_", and tab indexes run
            // from 21 to 27. Only ADComputer has true as its fifth argument.
            typeof(CommandDefinition).GetField("_parameterDefinitions", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(definition, new ReadOnlyCollection<ParameterDefinition>(new[]
            {
                new ParameterDefinition("Message", "_Message", typeof(string), null, false, "", 21, true, false),
                new ParameterDefinition("Count", "C_ount", typeof(int), 3, false, "", 22, true, false),
                new ParameterDefinition("Servers", "Ser_vers", typeof(string[]), null, false, "", 23, true, false),
                new ParameterDefinition("Force", "_Force", typeof(SwitchParameter), new SwitchParameter(), false, "", 24, true, false),
                new ParameterDefinition("Path", "_Path", typeof(string), null, false, "", 25, true, true),
                new ParameterDefinition("FailOn", "FailOn", typeof(string), null, false, "", 26, false, false),
                new ParameterDefinition("ADComputer", "ADComputer", typeof(ADComputer[]), null, true, "", 27, false, false)
            }));
            return definition;
        }
    }
}
