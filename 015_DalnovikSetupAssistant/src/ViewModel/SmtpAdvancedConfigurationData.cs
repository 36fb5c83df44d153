/*
 * Edits a shared SMTP configuration object in place. The SMTP properties read and write the
 * wrapped configuration and raise a change notification, and SetUserInput hands that same object
 * to the step command. Two commands fill fields from Active Directory pickers: the sender's
 * address and display name come from a chosen user, and the server name comes from a chosen
 * computer's DNS name. Validate requires a server name and a well-formed sender address.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Windows.Input;
using Dalnovik.Email;
using Dalnovik.Identity;
using Dalnovik.SetupAssistant.Extensions;
using Dalnovik.SetupAssistant.Model;
using UserPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class SmtpAdvancedConfigurationData : DialogData
    {
        /// <summary>
        /// Held by reference, so edits made here are visible to whoever passed the object in.
        /// </summary>
        private readonly SmtpConfigurationWithSender _smtpConfiguration;
        public SmtpAdvancedConfigurationData(SmtpConfigurationWithSender smtpConfiguration)
        {
            _smtpConfiguration = smtpConfiguration;
            SelectSMTPServerCommand = new RelayCommand(SelectSMTPServer);
            SelectSenderCommand = new RelayCommand(SelectSender);
        }

        public ICommand SelectSMTPServerCommand { get; private set; }
        public ICommand SelectSenderCommand { get; private set; }
        public string ServerName
        {
            get { return _smtpConfiguration.ServerName; }
            set
            {
                _smtpConfiguration.ServerName = value;
                OnPropertyChanged("ServerName");
            }
        }
        public int PortNumber
        {
            get { return _smtpConfiguration.PortNumber; }
            set { _smtpConfiguration.PortNumber = value; OnPropertyChanged("PortNumber"); }
        }

        public bool UseTLS
        {
            get { return _smtpConfiguration.UseTLS; }
            set { _smtpConfiguration.UseTLS = value; OnPropertyChanged("UseTLS"); }
        }

        /// <summary>
        /// Unlike the other properties, this one is not stored in the configuration and raises no
        /// change notification.
        /// </summary>
        public bool AdvancedMode { get; set; }

        public string UserName
        {
            get { return _smtpConfiguration.UserName; }
            set { _smtpConfiguration.UserName = value; OnPropertyChanged("UserName"); }
        }

        public string Password
        {
            get { return _smtpConfiguration.Password; }
            set { _smtpConfiguration.Password = value; OnPropertyChanged("Password"); }
        }

        public bool UseCredentials
        {
            get { return _smtpConfiguration.UseCredentials; }
            set { _smtpConfiguration.UseCredentials = value; OnPropertyChanged("UseCredentials"); }
        }

        public string SenderAddress
        {
            get { return _smtpConfiguration.SenderAddress; }
            set { _smtpConfiguration.SenderAddress = value; OnPropertyChanged("SenderAddress"); }
        }

        public string SenderDisplayName
        {
            get { return _smtpConfiguration.SenderDisplayName; }
            set { _smtpConfiguration.SenderDisplayName = value; OnPropertyChanged("SenderDisplayName"); }
        }

        private void SelectSender(object obj)
        {
            SetupTracer.LogEntrance();
            // The picker call sits outside the try, so only failures from the lookup and the
            // assignments are caught and shown.
            var account = VMServices.SelectADUserObject();
            try
            {
                if(account!=null)
                {
                    // Looks the chosen account up by name in the current domain; if no user
                    // matches, the sender fields are left unchanged.
                    var user = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain), account.Name);
                    if (user != null)
                    {
                        // A user without these attributes can set the sender fields to null, and
                        // Validate then rejects the empty address.
                        SenderAddress = user.EmailAddress;
                        SenderDisplayName = user.DisplayName;
                    }
                }
            }
            catch (Exception ex)
            {
                SetupTracer.Log(ex);
                VMServices.DisplayError(ex, "Select Sender");
            }
            SetupTracer.LogExit();
        }

        private void SelectSMTPServer(object obj)
        {
            SetupTracer.LogEntrance();
            var computerIdentity = VMServices.SelectADComputerObject();
            try
            {
                // A null selection leaves the server name as it was.
                if(computerIdentity!=null)
                    ServerName = computerIdentity.DnsName.Value;
            }
            catch (Exception ex)
            {
                SetupTracer.Log(ex);
                VMServices.DisplayError(ex, "Select SMTP Server");
            }
            SetupTracer.LogExit();
        }

        public override bool Validate(out string message)
        {
            bool result = true;
            message = "OK";
            var validEmail = !String.IsNullOrEmpty(SenderAddress) && SenderAddress.IsEmailAddress();
            // The server name is checked first, so when both values are wrong only the
            // missing-server message is reported.
            if (String.IsNullOrEmpty(ServerName))
            {
                message = "Server name is missing";
                result = false;
            }
            else if (!validEmail)
            {
                message = "Invalid From email address";
                result = false;
            }
            return result;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            // This is a direct cast, so passing any other step type throws InvalidCastException.
            var command = (SmtpAdvancedConfigurationCommand) stepCommand;
            command.UpdateInput(_smtpConfiguration);
        }
    }
}
