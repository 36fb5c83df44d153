using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a container of the directory, kept as its LDAP path in the input property LdapPath.
    /// </summary>
    [StepCommand(StepType.SelectLdapPath)]
    public class SelectLdapPathCommand : StepBase
    {
        public SelectLdapPathCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string LdapPath
        {
            get { return GetInputProperty("LdapPath"); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done once a container is chosen.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(LdapPath);
        }
    }
}
