using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// A computer name typed in, or a computer account picked from the directory (which also
    /// sets LdapPath).
    /// </summary>
    public class SelectComputerNameData : DialogData
    {
        private string _computerName;

        public SelectComputerNameData()
        {
            SelectComputerCommand = new RelayCommand(x => SelectComputer());
        }

        public System.Windows.Input.ICommand SelectComputerCommand { get; private set; }

        /// <summary>
        /// Typing a name drops the directory path of a computer picked before.
        /// </summary>
        public string ComputerName
        {
            get { return _computerName; }
            set
            {
                _computerName = value;
                LdapPath = null;
                OnPropertyChanged("ComputerName");
            }
        }

        /// <summary>
        /// The LDAP path of the computer picked from the directory; null when the name was typed.
        /// </summary>
        public string LdapPath { get; private set; }

        private void SelectComputer()
        {
            var computer = VMServices.SelectADComputerObject();
            if (computer != null)
            {
                ComputerName = computer.Name;
                LdapPath = computer.LdapPath;
            }
        }

        public override bool Validate(out string message)
        {
            message = "You have to enter or select a computer";
            return !string.IsNullOrEmpty(ComputerName);
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            stepCommand.InputProperties["ComputerName"] = ComputerName;
        }
    }
}
