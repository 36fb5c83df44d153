using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a domain controller of the current domain, kept in the input property DomainController.
    /// </summary>
    [StepCommand(StepType.SelectDomainController)]
    public class SelectDomainControllerCommand : StepBase
    {
        public SelectDomainControllerCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string DomainController
        {
            get { return GetInputProperty("DomainController"); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done once a domain controller is chosen.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(DomainController);
        }
    }
}
