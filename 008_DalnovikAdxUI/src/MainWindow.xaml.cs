/*
 * Code-behind for the main window. The constructor binds the window to the ExecutionController
 * singleton, restores the window and help panel sizes saved in UserSettings, and makes either
 * wizard's Cancel close the window. OnClosing saves those sizes back. Switching tabs reinitializes
 * the wizard on the selected tab. The billboard command is enabled only once the billboard has a
 * message, and when executed it runs the Billboard passed as its parameter.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            Tracer.LogExit();

            InitializeComponent();
            // Bindings in the XAML resolve against the controller from here on.
            DataContext = ExecutionController.Instance;

            // Restore position and size
            if (!double.IsNaN(UserSettings.MainWindowWidth))
            {
                // A NaN setting means no size has been saved yet, so the XAML default stays.
                Width = UserSettings.MainWindowWidth;
            }

            if (!double.IsNaN(UserSettings.MainWindowHeight))
            {
                Height = UserSettings.MainWindowHeight;
            }

            if (!double.IsNaN(UserSettings.HelpPanelWidth))
            {
                // Applied as a fixed pixel GridLength.
                HelpPanel.HelpPanelWidth = new GridLength(UserSettings.HelpPanelWidth);
            }

            // Close still raises Closing, so App's veto in MainWindow_Closing can keep the window
            // open.
            CommandExecutionWizard.Cancel += Cancel_Application;
            PinnedCommandWizard.Cancel += Cancel_Application;

            Tracer.LogExit();
        }

        #endregion

        #region Eventhandlers

        protected override void OnClosing(CancelEventArgs e)
        {
            // base.OnClosing raises the Closing event, so App's handler may set Cancel; the sizes
            // below are saved either way.
            base.OnClosing(e);

            // Actual sizes are the rendered ones, which can differ from the requested Width and
            // Height.
            UserSettings.MainWindowWidth = ActualWidth;
            UserSettings.MainWindowHeight = ActualHeight;
            UserSettings.HelpPanelWidth = HelpPanel.HelpPanelActualWidth;
        }

        /// <summary>
        /// Cancels the wizard, closing the application.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Cancel_Application(object sender, EventArgs e)
        {
            Close();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectionChanged also bubbles up from selectors inside the tabs, so this can run
                // again while the same tab stays selected; indices other than 0 and 1 do nothing.
                switch (MainTabControl.SelectedIndex)
                {
                    case 0:
                        // Reinitialize to get latest changes in Wizard views.
                        ExecutionController.Instance.InitializeCommandExecutionWizard(CommandExecutionWizard);
                        break;
                    case 1:
                        PinningController.Instance.InitializePinningWizard(PinnedCommandWizard);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure is shown to the user; the selected tab stays switched.
                WpfErrorDialog.DisplayError(ex);
            }
        }

        private void CanBillboardActivatedExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // False until the billboard's background check completes with a message.
            e.CanExecute = ExecutionController.Instance.Billboard.IsMessageAvailable;
        }

        private void BillboardActivatedExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // A parameter that is null or not a Billboard is ignored.
            var billboard = e.Parameter as Billboard;
            if (null != billboard)
            {
                billboard.Execute();
            }
        }

        #endregion
    }
}
