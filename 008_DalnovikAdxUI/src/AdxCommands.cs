/*
 * Declares seven shared WPF routed commands. Each is created once in a static readonly field and
 * exposed through a get-only property, so every binding and handler refers to the same instance. A
 * RoutedCommand does no work itself: whichever CommandBinding the command reaches in the visual
 * tree supplies its CanExecute and Executed logic. MainWindow's CanBillboardActivatedExecute and
 * BillboardActivatedExecuted have the signatures such a binding needs.
 */
using System.Windows.Input;

namespace Dalnovik.Adx.UI
{
    public static class AdxCommands
    {
        #region Operation Commands

        /// <summary>
        /// The string passed here is what the command's Name property reports, independent of the
        /// field or property name, so some names end in Command and others do not.
        /// </summary>
        private static readonly RoutedCommand billboardActivated = new RoutedCommand("BillboardActivated", typeof(AdxCommands));

        public static RoutedCommand BillboardActivated
        {
            get { return billboardActivated; }
        }

        private static readonly RoutedCommand browseToAdvertisedProductCommand = new RoutedCommand("BrowseToAdvertisedProduct", typeof(AdxCommands));

        public static RoutedCommand BrowseToAdvertisedProductCommand
        {
            get { return browseToAdvertisedProductCommand; }
        }

        private static readonly RoutedCommand executeCommandInPowerShell = new RoutedCommand("ExecuteCommandInPowerShell", typeof(AdxCommands));

        public static RoutedCommand ExecuteCommandInPowerShell
        {
            get { return executeCommandInPowerShell; }
        }

        private static readonly RoutedCommand executeWizardAction = new RoutedCommand("ExecuteWizardAction", typeof(AdxCommands));

        public static RoutedCommand ExecuteWizardAction
        {
            get { return executeWizardAction; }
        }

        private static readonly RoutedCommand installNewVersionCommand = new RoutedCommand("InstallNewVersion", typeof(AdxCommands));

        public static RoutedCommand InstallNewVersionCommand
        {
            get { return installNewVersionCommand; }
        }

        /// <summary>
        /// Both this and ScheduleCommand carry "Command" in their registered name, unlike the
        /// others.
        /// </summary>
        private static readonly RoutedCommand pinCommand = new RoutedCommand("PinCommand", typeof(AdxCommands));

        public static RoutedCommand PinCommand
        {
            get { return pinCommand; }
        }

        private static readonly RoutedCommand scheduleCommand = new RoutedCommand("ScheduleCommand", typeof(AdxCommands));

        public static RoutedCommand ScheduleCommand
        {
            get { return scheduleCommand; }
        }

        #endregion
    }
}
