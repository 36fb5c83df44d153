/*
 * Edits SMTP notification settings for a setup step by exposing a shared
 * SmtpConfigurationWithSenderAndRecipient to the view. Each bindable property reads and writes
 * straight through to that object and raises a change notification, so the object always holds the
 * current input. Three commands open directory pickers and fill in the server name, the sender or
 * the recipient from the chosen Active Directory entry. Validate checks the server name and both
 * addresses. SetUserInput then hands the same configuration object to the step's command through
 * UpdateInput.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

using Dalnovik.Email;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.Extensions;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class SPRNotificationSettingsData : DialogData
    {
        /// <summary>
        /// Backing store for every property below. No values are kept in fields of this class, so
        /// any other holder of this reference sees edits at once.
        /// </summary>
        private readonly SmtpConfigurationWithSenderAndRecipient _smtpConfiguration;

        public SPRNotificationSettingsData(SmtpConfigurationWithSenderAndRecipient smtpConfiguration)
        {
            _smtpConfiguration = smtpConfiguration;

            // The commands are created once here and exposed through private-set properties. Each
            // handler ignores the object parameter it receives.
            SelectSMTPServerCommand = new RelayCommand(SelectSMTPServer);
            SelectSenderCommand = new RelayCommand(SelectSender);
            SelectRecipientCommand = new RelayCommand(SelectRecipient);
        }

        public ICommand SelectSMTPServerCommand { get; private set; }

        public ICommand SelectSenderCommand { get; private set; }

        public ICommand SelectRecipientCommand { get; private set; }

        public string ServerName
        {
            get { return _smtpConfiguration.ServerName; }
            set
            {
                // Setters store and notify without an equality check, so assigning the same value
                // still raises PropertyChanged.
                _smtpConfiguration.ServerName = value;
                OnPropertyChanged("ServerName");
            }
        }

        public int PortNumber
        {
            get { return _smtpConfiguration.PortNumber; }
            set
            {
                _smtpConfiguration.PortNumber = value;
                OnPropertyChanged("PortNumber");
            }
        }

        public bool UseTLS
        {
            get { return _smtpConfiguration.UseTLS; }
            set
            {
                _smtpConfiguration.UseTLS = value;
                OnPropertyChanged("UseTLS");
            }
        }

        public string UserName
        {
            get { return _smtpConfiguration.UserName; }
            set
            {
                _smtpConfiguration.UserName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string Password
        {
            get { return _smtpConfiguration.Password; }
            set
            {
                _smtpConfiguration.Password = value;
                OnPropertyChanged("Password");
            }
        }

        public bool UseCredentials
        {
            get { return _smtpConfiguration.UseCredentials; }
            set
            {
                _smtpConfiguration.UseCredentials = value;
                OnPropertyChanged("UseCredentials");
            }
        }

        public string SenderAddress
        {
            get { return _smtpConfiguration.SenderAddress; }
            set
            {
                _smtpConfiguration.SenderAddress = value;
                OnPropertyChanged("SenderAddress");
            }
        }

        public string SenderDisplayName
        {
            get { return _smtpConfiguration.SenderDisplayName; }
            set
            {
                _smtpConfiguration.SenderDisplayName = value;
                OnPropertyChanged("SenderDisplayName");
            }
        }

        public string RecipientAddress
        {
            get { return _smtpConfiguration.RecipientAddress; }
            set
            {
                _smtpConfiguration.RecipientAddress = value;
                OnPropertyChanged("RecipientAddress");
            }
        }

        /// <summary>
        /// Lets the user pick a directory user and copies that account's e-mail address and display
        /// name into the sender fields. Only the lookup sits inside the try, because the picker
        /// call comes before it. A null pick, or a name the domain lookup can't resolve, leaves
        /// both fields unchanged. Any caught error is logged and shown under the title Select
        /// Sender.
        /// </summary>
        private void SelectSender(object obj)
        {
            SetupTracer.LogEntrance();

            var selectedObject = VMServices.SelectADUserObject();

            try
            {
                if (selectedObject != null)
                {
                    // Looks up the picked object's Name as a user in the current domain, using a
                    // new domain PrincipalContext on each call.
                    var identity = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(
                        new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain),
                        selectedObject.Name);
                    
                    if (identity != null)
                    {
                        SenderAddress = identity.EmailAddress;
                        SenderDisplayName = identity.DisplayName;
                    }
                }
            }
            catch (System.Exception ex)
            {
                SetupTracer.Log(ex);
                VMServices.DisplayError(ex, "Select Sender");
            }
            
            // Reached both on success and after a caught error, since the catch doesn't rethrow.
            SetupTracer.LogExit();
        }

        /// <summary>
        /// Same flow as SelectSender, but only the address is copied, because the recipient has no
        /// display name field.
        /// </summary>
        private void SelectRecipient(object obj)
        {
            SetupTracer.LogEntrance();

            var selectedObject = VMServices.SelectADUserObject();

            try
            {
                if (selectedObject != null)
                {
                    var identity = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(
                        new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain),
                        selectedObject.Name);

                    if (identity != null)
                    {
                        RecipientAddress = identity.EmailAddress;
                    }
                }
            }
            catch (System.Exception ex)
            {
                SetupTracer.Log(ex);
                VMServices.DisplayError(ex, "Select Recipient");
            }

            SetupTracer.LogExit();
        }

        /// <summary>
        /// Fills ServerName with the DNS name of a computer chosen in the directory picker. A null
        /// pick changes nothing.
        /// </summary>
        private void SelectSMTPServer(object obj)
        {
            SetupTracer.LogEntrance();

            var selectedObject = VMServices.SelectADComputerObject();

            try
            {
                if (selectedObject != null)
                {
                    ServerName = selectedObject.DnsName.Value;
                }
            }
            catch (System.Exception ex)
            {
                SetupTracer.Log(ex);
                VMServices.DisplayError(ex, "Select SMTP Server");
            }

            SetupTracer.LogExit();
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported. Example: with the
        /// server set, From not an address and To valid, the result is Invalid From email address;
        /// if both addresses are bad, the combined message is returned instead. An address counts
        /// as valid only if it is non-empty and passes IsEmailAddress. A missing server name masks
        /// any address errors. On success the message is OK.
        /// </summary>
        public override bool Validate(out string message)
        {
            bool result = true;
            message = "OK";
            bool validSenderAddress = !string.IsNullOrEmpty(SenderAddress) && SenderAddress.IsEmailAddress();
            bool validRecipientAddress = !string.IsNullOrEmpty(RecipientAddress) && RecipientAddress.IsEmailAddress();
            if (string.IsNullOrEmpty(ServerName))
            {
                message = "Server name is missing";
                result = false;
            }
            else if (!validSenderAddress && !validRecipientAddress)
            {
                message = "Invalid From and To email address";
                result = false;
            }
            else if (!validSenderAddress)
            {
                message = "Invalid From email address";
                result = false;
            }
            else if (!validRecipientAddress)
            {
                message = "Invalid To email address";
                result = false;
            }
            return result;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            // Casts to SPRNotificationSettingsCommand, so any other step type throws
            // InvalidCastException here.
            var command = (SPRNotificationSettingsCommand)stepCommand;
            command.UpdateInput(_smtpConfiguration);
        }
    }
}
