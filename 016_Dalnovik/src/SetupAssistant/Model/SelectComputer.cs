using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a computer; its name is kept in the input property ComputerName.
    /// </summary>
    [StepCommand(StepType.SelectComputer)]
    public class SelectComputer : StepBase
    {
        public SelectComputer(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        /// <summary>
        /// The UseFqdnName attribute: in a domain, the computer's DNS name is kept instead of the
        /// name as entered.
        /// </summary>
        public bool UseFqdnName
        {
            get { return GetProperty("UseFqdnName", false); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(GetInputProperty("ComputerName"));
        }
    }
}
