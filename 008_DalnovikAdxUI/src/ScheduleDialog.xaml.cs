/*
 * A modal dialog that edits a Scheduler bound as its DataContext, with browse buttons that fill
 * the script and log path boxes from save-file pickers. On save, the script path must be non-empty
 * and lie in an existing directory; the log path is checked only when one is given. The first
 * failure shows a warning, focuses and selects the offending box, and keeps the dialog open. Only
 * when both checks pass is DialogResult set true and the dialog closed. The save handler casts
 * DataContext to Scheduler, so the dialog needs the Scheduler constructor.
 */
using System.Windows;
using System.IO;

namespace Dalnovik.Adx.UI
{
    using Dalnovik.Adx.UI.Properties;

    /// <summary>
    /// Interaction logic for ScheduleDialog.xaml
    /// </summary>
    public partial class ScheduleDialog : Window
    {
        public ScheduleDialog(Scheduler scheduler)
            : this()
        {
            // set the information source for the screen
            this.DataContext = scheduler;
        }

        public ScheduleDialog()
        {

            InitializeComponent();
        }
        /// <summary>
        /// If the user presses the save button, the paths are validated and the dialog is accepted
        /// </summary>
        void Button_Click(object sender, RoutedEventArgs e)
        {
            Scheduler scheduler = (Scheduler)this.DataContext;
            if (string.IsNullOrEmpty(scheduler.ScriptPath) || ! IsValidPath(scheduler.ScriptPath))
            {
                MessageBox.Show(this,  Properties.Resources.ErrorMessage_InvalidScriptPath, Properties.Resources.ErrorCaption_InvalidPath, MessageBoxButton.OK, MessageBoxImage.Warning);
                this.txtScriptFile.Focus();
                this.txtScriptFile.SelectAll();
                return;
                
            }
            if ( ! string.IsNullOrEmpty(scheduler.LogPath) &&  ! IsValidPath(scheduler.LogPath))
            {
                MessageBox.Show(this,  Properties.Resources.ErrorMessage_InvalidLogFilePath, Properties.Resources.ErrorCaption_InvalidPath, MessageBoxButton.OK, MessageBoxImage.Warning);
                this.txtLogFile.Focus();
                this.txtLogFile.SelectAll();
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A path counts as valid when its parent directory exists, even if the file itself does
        /// not. For example, a new file name inside an existing folder passes. Any exception from
        /// GetDirectoryName or Directory.Exists is swallowed, leaving the result false.
        /// </summary>
        static bool IsValidPath(string scriptPath)
        {
            bool ret = false;
            try
            {

                string dir = Path.GetDirectoryName(scriptPath);
                ret = Directory.Exists(dir);
            }
            catch
            {
            }
            return ret;

        }

        void BrowseScriptFile_Click(object sender, RoutedEventArgs e)
        {

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = this.txtScriptFile.Text;

            bool? answer = dlg.ShowDialog(this);

            if( (bool)answer)
            {
                this.txtScriptFile.Text = dlg.FileName;
            }
        }
        void BrowseLogFile_Click(object sender, RoutedEventArgs e)
        {

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = this.txtLogFile.Text;

            bool? answer = dlg.ShowDialog(this);

            if ((bool)answer)
            {
                this.txtLogFile.Text = dlg.FileName;
            }
        }
    }
}
