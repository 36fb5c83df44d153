/*
 * A wizard page for command parameters that turns the wizard's extra button into a "Command
 * Actions" popup offering schedule, save-as-script and pin actions. Each action is a routed
 * command gated by its can-execute handler: scheduling needs Scheduler.IsSchedulingSupported,
 * while save and pin need a CurrentCommand on the controller. The executed handlers collect a file
 * name or display name through a modal dialog owned by the main window, then delegate to
 * ExecutionController.Instance. A browse button fills the custom property file box with a chosen
 * CSV or text path.
 */
namespace Dalnovik.Adx.UI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Win32;
    using System.Windows.Threading;

    using Dalnovik.Adx.UI.Properties;
    using Dalnovik.Diagnostics;

    /// <summary>
    /// Interaction logic for PageParameters.xaml
    /// </summary>
    public partial class PageParameters : WizardPage
    {
        public PageParameters()
        {
            InitializeComponent();
        }

        public override bool HasExtraButton
        {
            get
            {
                return true;
            }
        }

        public override void Show()
        {
            base.Show();

            // Anchors the popup to the wizard's extra button and relabels that button each time
            // the page is shown, so ExtraButtonClicked opens the popup beside it.
            this.actionPopUp.PlacementTarget = this.Wizard.btnExtra;
            this.Wizard.btnExtra.Content = "Command Actions";
        }
        void CanScheduleCommandExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Scheduler.IsSchedulingSupported;
        }

        public override void ExtraButtonClicked()
        {
            this.actionPopUp.IsOpen = true;
            // Moves keyboard focus into the opened popup, onto its schedule button.
            this.ScheduleButton.Focus();
        }

        void ScheduleCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                bool scheduled = ExecutionController.Instance.ScheduleCommand();
                // A false result from ScheduleCommand shows nothing; only a successful schedule
                // produces the confirmation box.
                if (scheduled)
                {
                    MessageBox.Show(
                        ExecutionController.Instance.MainWindow,
                        Properties.Resources.Message_ScheduledJobAdded,
                        Properties.Resources.MessageCaption_ScheduledJobAdded,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                WpfErrorDialog.DisplayError(ex);
            }

        }

        void Click_BrowseCustomFile(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileBrowse = new OpenFileDialog();
            fileBrowse.Filter = "Csv Files (*.csv;*.txt)|*.csv;*.txt|All Files (*.*)|*.*";

            // ShowDialog returns bool?, so comparing with true treats both a cancel (false) and
            // null as no selection, leaving the text box unchanged.
            if (fileBrowse.ShowDialog(App.Current.MainWindow) == true)
            {
                this.customPropertyFile.Text = fileBrowse.FileName;
            }
        }

        #region samples

        void CanSaveExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ExecutionController.Instance.CurrentCommand != null;
        }
        void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog fileBrowse = new SaveFileDialog(); 
            fileBrowse.DefaultExt = "ps1";
            fileBrowse.Filter = "PowerShell Scripts (*.ps1)|*.ps1|All Files (*.*)|*.*";
            try
            {
                bool? ret = fileBrowse.ShowDialog(ExecutionController.Instance.MainWindow);
                // Only an explicit true saves; false or null from the dialog skips the save, and a
                // failed save is shown in the error dialog.
                if (ret.HasValue && ret.Value)
                {
                    ExecutionController.Instance.SaveCurrentCommandToFile(fileBrowse.FileName);

                }

            }
            catch (Exception ex)
            {
                WpfErrorDialog.DisplayError(ex);
            }

        }
        #endregion
        #region pinning

        void CanPinExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ExecutionController.Instance.CurrentCommand != null;
        }
        void PinExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            DialogDisplayName dlg = new DialogDisplayName();
            dlg.Owner = ExecutionController.Instance.MainWindow;

            bool? ret = dlg.ShowDialog();
            // Only an OK from the name dialog pins, passing the entered DisplayName to
            // PinCurrentCommand.
            if (ret.HasValue && ret.Value)
            {
                ExecutionController.Instance.PinCurrentCommand(dlg.DisplayName);
            }
        }

        #endregion

    }
}
