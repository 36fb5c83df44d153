using System.Collections.ObjectModel;
using System.Linq;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// The fixed drive to install to, the largest preselected.
    /// </summary>
    public class SelectDriveData : DialogData
    {
        private string _selectedDrive;

        public SelectDriveData()
        {
            Drives = new ReadOnlyCollection<string>(InstallableDrives.Available.Select(drive => drive.Name).ToList());
            var largest = InstallableDrives.Largest;
            if (largest != null)
                SelectedDrive = largest.Name;
        }

        /// <summary>
        /// The root folders of the drives, e.g. "D:\".
        /// </summary>
        public ReadOnlyCollection<string> Drives { get; private set; }

        public string SelectedDrive
        {
            get { return _selectedDrive; }
            set
            {
                if (value != _selectedDrive)
                {
                    _selectedDrive = value;
                    OnPropertyChanged("SelectedDrive");
                }
            }
        }

        public override bool Validate(out string message)
        {
            message = "You have to select a drive";
            return !string.IsNullOrEmpty(SelectedDrive);
        }

        /// <summary>
        /// Stores the drive's root folder ("D:\"), which the steps combine with their folders.
        /// </summary>
        public override void SetUserInput(StepBase stepCommand)
        {
            stepCommand.InputProperties["DriveLetter"] = SelectedDrive;
        }
    }
}
