using Dalnovik.Email;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for the mail server with its port, TLS, credentials and sender. The settings are kept
    /// in the input properties under the names SmtpConfigurationWithSender.ToDictionary gives them
    /// (SmtpServer, SmtpServerPort, UseTLS, From, …), so an answer file can give them too.
    /// </summary>
    [StepCommand(StepType.SmtpAdvancedConfiguration)]
    public class SmtpAdvancedConfigurationCommand : StepBase
    {
        public SmtpAdvancedConfigurationCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            SmtpConfiguration = new SmtpConfigurationWithSender();
        }

        public SmtpConfigurationWithSender SmtpConfiguration { get; private set; }

        public void UpdateInput(SmtpConfigurationWithSender smtpConfiguration)
        {
            SmtpConfiguration = smtpConfiguration;
            foreach (var item in smtpConfiguration.ToDictionary())
            {
                InputProperties[item.Key] = item.Value;
            }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Reads the settings back from the input properties; done when the server, a positive
        /// port and the sender are set.
        /// </summary>
        protected internal override bool Validate()
        {
            SmtpConfiguration.FromDictionary(InputProperties);
            return !string.IsNullOrEmpty(SmtpConfiguration.ServerName)
                && !string.IsNullOrEmpty(SmtpConfiguration.SenderAddress)
                && SmtpConfiguration.PortNumber > 0;
        }
    }
}
