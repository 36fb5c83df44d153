/*
 * Works out, off the UI thread, the one notice the main window shows: a new version, an expired or
 * soon-expiring trial, the trial days left, or an advertisement. The constructor starts a
 * BackgroundWorker whose DoWork fills the private fields using the cached license, the registry
 * switch for internet access, the version checker and ProductAd.ini. RunWorkerCompleted then
 * raises PropertyChanged for the bound properties. Execute opens the URL that suits the chosen
 * state. The emphasized brush is static, and App calls InitializeFromUiThread before any instance
 * exists.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media;

using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Security.License;
using Dalnovik.SetupAssistant.License;
using Dalnovik.VersionChecking;

namespace Dalnovik.Adx.UI
{
    public class Billboard : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every instance; as a WPF object it belongs to the thread on which the static
        /// initializer runs.
        /// </summary>
        private static readonly SolidColorBrush _textColorEmphasized = new SolidColorBrush(Color.FromArgb(255, 186, 26, 26));

        private string _help;
        private LicenseBase _license;
        private string _message;
        private BillboardState _state;
        private SolidColorBrush _textColor;
        private Uri _url;

        public Billboard()
        {
            Tracer.LogEntrance();

            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;

            // The work runs on a thread-pool thread; until it completes, Message, Help and
            // TextColor are null and IsMessageAvailable is false.
            backgroundWorker.RunWorkerAsync();

            Tracer.LogExit();
        }

        private bool TrialLicenseSoonExpired
        {
            get
            {
                return License.TrialSoonExpired;
            }
        }

        private bool IsTrial
        {
            get
            {
                return License.LicenseType == Security.License.LicenseType.Trial;
            }
        }

        private bool IsRunningWithoutLicense
        {
            get
            {
                Tracer.LogEntrance();

                bool returnValue;
                // License is null when loading failed, so GetLicenseState then throws
                // NullReferenceException, which is treated as having no license.
                try
                {
                    returnValue = License.GetLicenseState() != LicenseState.Ok;
                }
                catch (LicenseMissingException)
                {
                    Tracer.Log("License is missing from AD");
                    returnValue = true;
                }
                catch (NullReferenceException)
                {
                    Tracer.Log("No License could created");
                    returnValue = true;
                }
                catch (Exception ex)
                {
                    Tracer.Log("The Exception of type '{0}' with info '{1}' was encountered", ex.GetType(), ex.ToString());
                    // The rethrow leaves DoWork; BackgroundWorker hands it to RunWorkerCompleted
                    // in e.Error, and the fields keep the reset values.
                    throw;
                }
                
                Tracer.LogExit(returnValue);
                return returnValue;
            }
        }

        private LicenseBase License
        {
            get
            {
                Tracer.LogEntrance();
                // A failed load returns null, which is not cached, so every later access tries to
                // load again.
                if (null == _license)
                {
                    _license = GetCaltafenRemoteLicense();
                }
                Tracer.LogExit(_license);
                return _license;
            }
        }

        public bool IsMessageAvailable
        {
            get
            {
                return !string.IsNullOrEmpty(Message);
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
        }

        public SolidColorBrush TextColor
        {
            get
            {
                return _textColor;
            }
        }

        public string Help
        {
            get
            {
                return _help;
            }
        }

        private bool TrialLicenseExpired
        {
            get
            {
                return License.GetLicenseState() == LicenseState.Expired;
            }
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Tracer.LogEntrance();
            // Reset first, so a branch that finds nothing to show leaves state None with an empty
            // message.
            _textColor = Brushes.Black;
            _message = string.Empty;
            _help = string.Empty;
            _url = null;
            _state = BillboardState.None;

            // First match wins. Without a valid license, only a new version or an advertisement
            // can show. Otherwise the order is expired trial, trial ending soon, new version,
            // trial days left, then advertisement.
            if (IsRunningWithoutLicense)
            {
                // The && short-circuits, so the version check is skipped entirely when internet
                // access is disabled.
                if (!ApplicationSettings.DisableAutoInternetAccess && IsNewVersionAvailable())
                {
                    _message = Properties.Resources.Billboard_NewVersionAvailable;
                    _textColor = _textColorEmphasized;
                    _help = string.Empty;
                    _url = null;
                    _state = BillboardState.NewVersion;
                }
                else
                {
                    // With no usable ProductAd.ini, state stays None and nothing is shown.
                    if (Advertisement.GetAdvertisement() != null)
                    {
                        var advertisement = Advertisement.GetAdvertisement();
                        _message = advertisement.Message;
                        _help = advertisement.Help;
                        _url = advertisement.Url;
                        _textColor = Brushes.Blue;
                        _state = BillboardState.Advertisement;
                    }
                }
            }
            else if (TrialLicenseExpired)
            {
                _message = "Trial has expired";
                _textColor = _textColorEmphasized;
                _help = string.Empty;
                _url = null;
                _state = BillboardState.TrialExpired;
            }
            else if (TrialLicenseSoonExpired)
            {
                // Example: DaysToTrialExpiration of 5 yields "Trial expires in 5 days".
                _message = "Trial expires in " + License.DaysToTrialExpiration + " days";
                _textColor = _textColorEmphasized;
                _help = string.Empty;
                _url = null;
                _state = BillboardState.TrialExpiresSoon;
            }
            else if (!ApplicationSettings.DisableAutoInternetAccess && IsNewVersionAvailable())
            {
                _message = Properties.Resources.Billboard_NewVersionAvailable;
                _textColor = _textColorEmphasized;
                _help = string.Empty;
                _url = null;
                _state = BillboardState.NewVersion;
            }
            else if (IsTrial)
            {
                // _url stays null from the reset, so Execute opens nothing in this state even
                // though Trial is one of the states it handles.
                _message = string.Concat("Trial expires in ", License.DaysToTrialExpiration, " days");
                _textColor = Brushes.Blue;
                _state = BillboardState.Trial;
            }
            else
            {
                if (Advertisement.GetAdvertisement() != null)
                {
                    var advertisement = Advertisement.GetAdvertisement();
                    _message = advertisement.Message;
                    _help = advertisement.Help;
                    _url = advertisement.Url;
                    _textColor = Brushes.Blue;
                    _state = BillboardState.Advertisement;
                }
            }
            Tracer.LogExit();
        }

        private static bool IsNewVersionAvailable()
        {
            // Nothing from the check is kept; Execute calls GetNewVersionInfo again to obtain the
            // download URL.
            return GetNewVersionInfo().NewVersionIsAvailable;
        }

        private static NewVersionInfo GetNewVersionInfo()
        {
            return NewVersionChecker.CheckForNewVersion(Settings.ApplicationName, Settings.ComponentName, Settings.ApplicationVersion);
        }

        private static LicenseBase GetCaltafenRemoteLicense()
        {
            try
            {
                // Any failure, including a missing license, ends in the trace below and a null
                // result.
                return LicenseHandler.LoadLicense("CaltafenGpUpdatePro");
            }
            catch (LicenseMissingException)
            { }
            catch(Exception)
            { }
            
            Tracer.Log("No license was found.");
            return null;
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Tracer.LogEntrance();
            // If the worker was started on the UI thread, this runs there, so bindings can update
            // directly.
            OnPropertyChanged("State");
            OnPropertyChanged("IsMessageAvailable");
            OnPropertyChanged("Message");
            OnPropertyChanged("Help");
            OnPropertyChanged("TextColor");
            Tracer.LogExit();
        }

        public void Execute()
        {
            Tracer.LogEntrance();
            // Advertisement, Trial and TrialExpiresSoon open the stored URL if there is one;
            // NewVersion fetches its URL afresh; None and TrialExpired do nothing.
            if (_state == BillboardState.Advertisement || _state == BillboardState.Trial || _state == BillboardState.TrialExpiresSoon)
            {
                if (_url != null)
                {
                    // Hands the URL to the shell, which opens it with the default handler.
                    Process.Start(_url.ToString());
                }
            }
            else if (_state == BillboardState.NewVersion)
            {
                var url = (GetNewVersionInfo()).URL;
                if (!string.IsNullOrEmpty(url))
                {
                    Process.Start(url);
                }
            }
            Tracer.LogExit();
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public static void InitializeFromUiThread()
        {
            // The call's result is irrelevant; touching the static field runs the static
            // initializer on the calling thread, so the brush belongs to that thread.
            _textColorEmphasized.GetHashCode();
        }
    }
}
