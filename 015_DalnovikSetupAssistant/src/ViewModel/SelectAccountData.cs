/*
 * Collects an account name and password for a step, writing them to its UserName and Password
 * inputs.
 */
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// An account name (DOMAIN\user) and its password.
    /// </summary>
    public class SelectAccountData : DialogData
    {
        private string _accountName;
        private string _password;

        public string AccountName
        {
            get { return _accountName; }
            // Notifies on every set, even when the value is unchanged.
            set { _accountName = value; OnPropertyChanged("AccountName"); }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; OnPropertyChanged("Password"); }
        }

        public override bool Validate(out string message)
        {
            message = "You have to enter an account";
            // Only the name is required; an empty or null password passes and is written as it is.
            return !string.IsNullOrEmpty(AccountName);
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            stepCommand.InputProperties["UserName"] = AccountName;
            stepCommand.InputProperties["Password"] = Password;
        }
    }
}
