using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a local drive to install on (such as "D:\"), kept in the input property DriveLetter.
    /// </summary>
    [StepCommand(StepType.SelectDrive)]
    public class SelectDriveCommand : StepBase
    {
        public SelectDriveCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string DriveLetter
        {
            get { return GetInputProperty("DriveLetter"); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done once a drive is chosen.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(DriveLetter);
        }
    }
}
