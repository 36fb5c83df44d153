/*
 * Updates the deployment repository on the drive given by the step's DriveLetter output through
 * MdtUpdater. Validate asks a fresh updater whether an update is still needed and reports success
 * when none is. Execute performs the update.
 */
using System.IO;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommandAttribute(StepType.UpdateMdt)]
    class UpdateMdtCommand : StepBase
    {
        MsiInstallerStepHelper _msiInstallerStepHelper;

        public UpdateMdtCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        protected override void Initialize()
        {
            _msiInstallerStepHelper = new MsiInstallerStepHelper(this);
        }

        public string DriveLetter
        {
            get
            {
                var drive = GetOutputProperty("DriveLetter");

                Tracer.Log("Drive = '{0}'", drive);
                return drive;
            }
        }

        private string MdtDeploymentRepositoryPath
        {
            // With DriveLetter "E:\" this gives "E:\Caltafen\Deploy\DeploymentRepository". The
            // output property is re-read and logged on every access.
            get { return Path.Combine(DriveLetter, "Caltafen\\Deploy\\DeploymentRepository"); }
        }

        protected internal override void Execute()
        {
            Tracer.LogEntrance();

            try
            {
                var updater = new MdtUpdater(MdtDeploymentRepositoryPath);
                updater.Update();
            }
            finally
            {
                Tracer.LogExit();
            }
        }

        protected internal override bool Validate()
        {
            Tracer.LogEntrance();

            // Execution is enabled before the check, whatever result Validate then returns.
            CommandExecutionAllowed = true;
            var updater = new MdtUpdater(MdtDeploymentRepositoryPath);
            return Tracer.LogExit(!updater.GetNeedsUpdate());
        }
    }
}
