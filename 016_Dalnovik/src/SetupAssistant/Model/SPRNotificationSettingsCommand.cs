/*
 * Loads SMTP notification settings for password-reset mail from a registry key when the step is
 * built. It copies them into the step's input properties under this class's property names, and
 * writes them back to the same key when the step runs and user input is obtained. UpdateInput
 * swaps in a new configuration and rebuilds the input properties, and Validate checks that the
 * required fields are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalnovik.DependencyManagement;
using Dalnovik.Email;
using Dalnovik.GroupPolicy;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.SPRNotificationSettings)]
    public class SPRNotificationSettingsCommand : StepBase
    {
        /// <summary>
        /// Registry key read in the constructor and written in Execute, so loading and saving use
        /// the same place.
        /// </summary>
        private const string RegistryRoot = @"SOFTWARE\DalnoVik\Caltafen Password Reset\Server\Mail";
        /// <summary>
        /// Settings object the four properties below read and write through; its setter is private,
        /// so only the constructor and UpdateInput replace it.
        /// </summary>
        public SmtpConfigurationWithSenderAndRecipient SmtpConfiguration { get; private set; }

        public SPRNotificationSettingsCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            var smtpSettingsPersister = new RegistrySmtpSettingsPersister(RegistryRoot);
            SmtpConfiguration = smtpSettingsPersister.LoadSmtpSettingsWithRecipient();

            UpdateInputProperties();
        }

        public string ServerName
        {
            get { return SmtpConfiguration.ServerName; }
            set { SmtpConfiguration.ServerName = value; }
        }

        public string ToEmail
        {
            get { return SmtpConfiguration.RecipientAddress; }
            set { SmtpConfiguration.RecipientAddress = value; }
        }

        public string FromEmail
        {
            get { return SmtpConfiguration.SenderAddress; }
            set { SmtpConfiguration.SenderAddress = value; }
        }

        public int PortNumber
        {
            get { return SmtpConfiguration.PortNumber; }
            set { SmtpConfiguration.PortNumber = value; }
        }

        private void UpdateInputProperties()
        {
            // Maps the configuration's dictionary keys to this class's property names; keys not
            // listed pass through unchanged, so "SmtpServer" becomes "ServerName" while any other
            // key keeps its own name.
            Dictionary<string, string> keyMapping = new Dictionary<string, string>()
            {
                { "To", nameof(ToEmail) },
                { "SmtpServer", nameof(ServerName) },
                { "SmtpServerPort", nameof(PortNumber) },
                { "From", nameof(FromEmail) }
            };
            foreach (var item in SmtpConfiguration.ToDictionary())
            {
                var key = keyMapping.ContainsKey(item.Key) ? keyMapping[item.Key] : item.Key;
                InputProperties[key] = item.Value;
            }
        }

        public void UpdateInput(SmtpConfigurationWithSenderAndRecipient smtpConfiguration)
        {
            // Values the new settings no longer give (the credentials, when switched off) go, so
            // that Execute does not read them back.
            foreach (var key in SmtpConfiguration.ToDictionary().Keys)
                InputProperties.Remove(key);
            // The configuration is replaced before rebuilding, so the property getters and
            // InputProperties both reflect the new settings.
            SmtpConfiguration = smtpConfiguration;
            UpdateInputProperties();
        }

        protected internal override void Execute()
        {
            // Nothing is read back or saved when GetUserInput returns false.
            if (VMServices.GetUserInput(this))
            {
                // An answer file gives the settings as input properties, under the names
                // UpdateInputProperties gives them; a dialog has already put them there.
                SmtpConfiguration.FromDictionary(InputProperties);
                var smtpSettingsPersister = new RegistrySmtpSettingsPersister(RegistryRoot);
                smtpSettingsPersister.SaveSmtpSettings(SmtpConfiguration);
            }
        }
        protected internal override bool Validate()
        {
            // All three strings must be non-empty and the port positive; a port of 0 or below
            // fails validation.
            return !String.IsNullOrEmpty(ServerName)
                && !String.IsNullOrEmpty(ToEmail)
                && !String.IsNullOrEmpty(FromEmail)
                && PortNumber > 0;
        }
    }
}
