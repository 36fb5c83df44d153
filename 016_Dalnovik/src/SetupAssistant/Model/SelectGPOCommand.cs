using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a group policy object, kept by name in the input property SelectedGPO and by LDAP
    /// path in SelectedGPOPath.
    /// </summary>
    [StepCommand(StepType.SelectGPO)]
    public class SelectGPOCommand : StepBase
    {
        public SelectGPOCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string SelectedGPOPath
        {
            get { return GetInputProperty("SelectedGPOPath"); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done once a policy is chosen.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(SelectedGPOPath);
        }
    }
}
