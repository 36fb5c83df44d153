using System;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    /// <summary>
    /// Computers running .NET 4.x
    /// should use the machine.config to update
    /// system.diagnostics.performanceCounters.filemappingsize with a size 
    /// large enough to prevent the common issue:
    /// "Collision in the shared performance counter memory detected.
    /// Counter data might not be valid."
    /// Note regarding this https://support.microsoft.com/en-us/kb/2650145
    /// Claims that this hotfix is already included in .NET 4.5.
    /// </summary>
    [StepCommand(StepType.UpdateMachineConfigPerfCounterSize)]
    public class UpdateMachineConfigPerfCounterSizeCommand : StepBase
    {
        private readonly MachineConfigPerfCounterSizeUpdater _machineConfigPerfCounterSizeUpdater;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateMachineConfigPerfCounterSizeCommand"/> class.
        /// </summary>
        /// <param name="parentComponent">The parent component.</param>
        /// <param name="path">The path to the parent component.</param>
        public UpdateMachineConfigPerfCounterSizeCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            // The path is resolved and logged once, at construction, so Validate and Execute both
            // use the same file.
            _machineConfigPerfCounterSizeUpdater = new MachineConfigPerfCounterSizeUpdater(new MachineConfigPathProvider());
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        protected override internal void Execute()
        {
            // Failures are only logged, so a failed update never stops setup.
            try
            {
                _machineConfigPerfCounterSizeUpdater.Update();
            }
            catch (Exception exception)
            {
                Tracer.Log(exception);
            }
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        protected override internal bool Validate()
        {
            try
            {
                // Valid means no update is needed. An unreadable size or a missing configuration
                // root also counts as valid.
                return !_machineConfigPerfCounterSizeUpdater.NeedsUpdate();
            }
            catch (Exception exception)
            {
                Tracer.Log(exception);
                // An exception while checking is treated as valid, so this step never blocks setup
                // even when machine.config cannot be read.
                return true;
            }
        }
    }
}
