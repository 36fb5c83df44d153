/*
 * Runs the client download step. BeginEdit fetches the latest client information, which enables
 * the download command, and UpdateDescription compares that version with the installer already in
 * the target folder to choose the message shown. The download runs on a BackgroundWorker, and the
 * downloader reports back through ReportProgress, which updates the bound progress properties.
 * When the worker finishes, IsWorking is cleared and the description is refreshed. SetUserInput
 * then tells the step command whether the latest version is on disk, and falls back to a
 * file-existence check when no client information was fetched.
 */
namespace Dalnovik.SetupAssistant.ViewModel
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Input;
    using Model;
    using Model.Steps;
    using Dalnovik.Diagnostics;
    using View;

    public class DownloadClientData : DialogData, IWorkerProgress
    {
        public DownloadClientData(string targetFolder, bool certificateValidationEnabled, string rootClientDownloadUrl)
        {
            _targetFolder = targetFolder;
            _certificateValidationEnabled = certificateValidationEnabled;
            _rootClientDownloadUrl = rootClientDownloadUrl;
            // The command is enabled only after client information has been fetched;
            // UpdateDescription raises CanDownload so the binding re-reads it.
            DownloadClientCommand = new RelayCommand(DownloadClient, obj => CanDownload);
            Description = "Loading...";
        }

        // Fields

        private readonly bool _certificateValidationEnabled;
        private readonly string _rootClientDownloadUrl;
        private readonly string _targetFolder;
        private ClientInformation _clientInformation;
        private string _description;
        private bool _isWorking;
        private string _latestVersion;
        private int _progress;
        private string _progressText;
        /// <summary>
        /// Sentinel meaning no installer was found or it could not be read; UpdateDescription
        /// compares against it to decide whether anything is downloaded.
        /// </summary>
        private readonly Version _emptyVersion = new Version(0, 0, 0, 0);
       
        // Properties
        public bool CanDownload => (_clientInformation != null);
        
        public string Description
        {
          get { return _description; }
          set
            {
                if (value != _description)
                {
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public bool IsWorking
        {
            get { return _isWorking; }
            set
            {
                if (value != _isWorking)
                {
                    _isWorking = value;
                    OnPropertyChanged("IsWorking");
                }
            }
        }

        public ICommand DownloadClientCommand { get; set; }

        public string ProgressText
        {
            get { return _progressText; }
            set
            {
                if (value != _progressText)
                {
                    _progressText = value;
                    OnPropertyChanged("ProgressText");
                }
            }
        }

        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        public string LatestVersion
        {
            get { return _latestVersion; }
            set
            {
                if (value != _latestVersion)
                {
                    _latestVersion = value;
                    OnPropertyChanged("LatestVersion");
                }
            }
        }

        // Methods
        public void ReportProgress(long current, long total, string text)
        {
            ProgressText = text;
            // The percentage is computed in floating point before the cast, so the fraction is not
            // truncated to zero by integer division; for example, 512 of 2048 gives 25.
            Progress = (int) (100d*current/total);
        }

        private void DownloadClient(object obj)
        {
            // Progress is reset before the worker starts so the previous run's values are not
            // shown while the new one begins.
            ProgressText = string.Empty;
            Progress = 0;
            IsWorking = true;
            try
            {
                var backgroundWorker = new BackgroundWorker();
                ClientInstallationFileDownloader manager = new
                    ClientInstallationFileDownloader(this, _certificateValidationEnabled);

                // DownloadAll runs off the UI thread; exceptions it throws are not caught here but
                // arrive as args.Error in the completion handler.
                backgroundWorker.DoWork +=
                    (sender, args) => manager.DownloadAll(_clientInformation, _targetFolder);
                backgroundWorker.RunWorkerCompleted += (sender, args) =>
                    {
                        // Reached on both success and failure, so the busy state is cleared and
                        // the description re-reads the version now on disk.
                        IsWorking = false;
                        UpdateDescription();
                        if (args.Error != null)
                        {
                            ErrorDialog.DisplayError(args.Error, "Error downloading client installation files", "Client Download");
                        }
                    };
                backgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                ErrorDialog.DisplayError(ex);
            }
        }

        public override void BeginEdit()
        {
            ClientInformationDownloader manager = new ClientInformationDownloader();
            try
            {
                // If the fetch throws, _clientInformation keeps its previous value (null on the
                // first call), and a null value keeps the download command disabled.
                _clientInformation = manager.GetClientInformation(_certificateValidationEnabled, _rootClientDownloadUrl);
                UpdateDescription();
            }
            catch (Exception ex)
            {
                Tracer.Log(ex);
                UpdateDescription(ex);
            }
            
        }

        private void UpdateDescription(Exception exception = null)
        {
            // Raised first so the download command's enabled state follows any change in
            // _clientInformation.
            OnPropertyChanged("CanDownload");
            var downloadedVersion = GetDownloadedVersion();
            // Checks run in this order: fetch error, no client information, an installer already
            // present (matching or differing version), and nothing downloaded yet.
            if (exception != null)
            {
                Description = string.Format("Unable to download the latest version. If you are running in a test environment without an internet connection, you will need to add the client MSI files to the '{0}' folder. {1}{1}{2}", _targetFolder, Environment.NewLine, exception!=null?exception.Message:string.Empty);
                return;
            }
            if (_clientInformation == null)
            {
                Description = string.Format("Unable to download the latest version. If you are running in a test environment without an internet connection, you will need to add the client MSI files to the '{0}' folder", _targetFolder);
                return;
            }
            // A file whose version could not be read counts as not downloaded, because
            // GetDownloadedVersion returns the sentinel in that case.
            if (downloadedVersion != _emptyVersion)
            {
                if(downloadedVersion==_clientInformation.Version)
                    Description = string.Format("You currently have the latest version ({0}) downloaded. Click 'Download' if you need to download this version again.", downloadedVersion);
                else
                    Description = string.Format("You currently have version '{0}' of the client. Click 'Download' to overwrite the current files with the latest version ({1}).", downloadedVersion, _clientInformation.Version);
                return;
            }
            Description = string.Format("Click 'Download' to download the latest version ({0}) of the client installation files.", _clientInformation.Version);
        }

        private Version GetDownloadedVersion()
        {
            if (_clientInformation != null)
            {
                // Only the x64 installer's file name, taken from the client information, is looked
                // for in the target folder; its MSI ProductVersion stands for the downloaded
                // version.
                var file = Path.Combine(_targetFolder, Path.GetFileName(_clientInformation.InstallerPathForx64));
                if (File.Exists(file))
                {
                    try
                    {
                        var latestVersionInstaller = new Setup.Msi.WindowsInstallerPackage(file);
                        return new Version(latestVersionInstaller.ProductVersion);
                    }
                    catch (Exception ex)
                    {
                        // An unreadable package or an unparsable version string is logged and
                        // treated as not downloaded.
                        Tracer.Log(ex);
                    }
                }
            }

            return _emptyVersion;
        }

        public override bool Validate(out string message)
        {
            // This step has no input to check, so it always passes.
            message = "Nothing";
            return true;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            var command = stepCommand as SPDownloadClientInstallationFiles;
            if (_clientInformation != null)
            {
                var version = GetDownloadedVersion();
                // True only when the on-disk x64 installer's version equals the fetched one; a
                // missing or unreadable file yields the sentinel and so false.
                command.LatestVersionDownloaded = _clientInformation.Version == version;
                return;
            }
            // Without fetched information, the check falls back to requiring both the x64 and x86
            // installers to exist, and it does not look at their versions.
            var file64 = Path.Combine(_targetFolder, "Caltafen.uReset.Client-x64.msi");
            var file32 = Path.Combine(_targetFolder, "Caltafen.uReset.Client-x86.msi");
            bool filesExists = File.Exists(file32) && File.Exists(file64);
            command.LatestVersionDownloaded = filesExists;
        }
    }
}
