using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a user account; the choice is kept in the input properties UserName (the
    /// SAM-compatible name), User, UserDomain, UserDomainDns and, when asked for, Password.
    /// </summary>
    [StepCommand(StepType.SelectUser)]
    public class SelectUserCommand : StepBase
    {
        public SelectUserCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        /// <summary>
        /// The RequirePassword attribute: the account is typed in with its password instead of
        /// being picked from the directory.
        /// </summary>
        public bool RequirePassword
        {
            get { return GetProperty("RequirePassword", false); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(GetInputProperty("UserName"));
        }
    }
}
