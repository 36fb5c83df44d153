/*
 * Shows the details of a newer product version and, when the user confirms, installs it on a
 * background thread. The version information is the DataContext, used both by the bindings and by
 * the link button. When the install finishes, the dialog result is set from its outcome and the
 * window closes.
 */
using System.Windows;
using System.ComponentModel;
using Dalnovik.VersionManager;

namespace Dalnovik.Adx.UI
{
    public partial class DialogNewVersion : Window
    {
        public DialogNewVersion(ProductVersionInformation versionInfo)
        {
            InitializeComponent();
            this.DataContext = versionInfo;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Shows progress and disables OK so a second install cannot start while one is
            // running.
            ProgressPanel.Visibility = Visibility.Visible;
            btnOk.IsEnabled = false;

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
            backgroundWorker.RunWorkerAsync();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ProductVersionInformation vers = (ProductVersionInformation)this.DataContext;
            // Opens the Url from the version information with the system's default handler.
            System.Diagnostics.Process.Start(vers.Url);
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread, so it must not touch the window.
            ProductVersionManager.InstallLatestVersion(Settings.ApplicationName, false);
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in DoWork arrives here as e.Error. The error is shown and the
            // dialog reports false.
            if (e.Error != null)
            {
                WpfErrorDialog.DisplayError(e.Error);
                this.DialogResult = false;
            }
            else
            {
                this.DialogResult = true;
            }
            this.Close();
        }
    }
}
