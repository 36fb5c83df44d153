/*
 * A wizard page with no Next or Previous button that routes PowerShell command clicks to the
 * shared ExecutionController. Before a command is enabled, the can-execute handler needs a
 * CommandDefinition parameter and a current target. It then writes a StateMessage explaining any
 * block and enables the command only when it passes both the single-computer check and the allowed
 * check. The executed handler passes the definition to ExecutionController.Instance. Both handlers
 * show exceptions in an error dialog instead of letting them propagate.
 */
namespace Dalnovik.Adx.UI
{
    using System;
    using System.Windows;
    using Dalnovik.Diagnostics;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for PageCommands.xaml
    /// </summary>
    public partial class PageCommands : WizardPage
    {
        public override bool HasNextButton
        {
            get { return false; }
        }

        public override bool HasPreviousButton
        {
            get { return false; }
        }

        public PageCommands()
        {
            InitializeComponent();
        }

        void PowerShellCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Tracer.LogEntrance(sender, e);
            try
            {
                CommandDefinition def = e.Parameter as CommandDefinition;
                ExecutionController.Instance.InitializeCommandExecution(def);
            }
            catch (Exception ex)
            {
                WpfErrorDialog.DisplayError(ex);
            }
            Tracer.LogExit();
        }

        void CanPowerShellCommandExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            //Note: do not log any trace events here, because this method gets called all the time.
            // For each mouse pointer move!
            try
            {
                CommandDefinition def = e.Parameter as CommandDefinition;
                // CanExecute is left at its default of false here, so a missing definition or
                // target disables the command without setting any message.
                if (def != null &&  ExecutionController.Instance.Target != null)
                {
                    // A multi-computer selection blocks commands without multi-selection support.
                    // For example, SupportsMultipleSelection false with two computers selected
                    // yields the message below, and the allowed check is then skipped.
                    bool selectSingleComputerMessage = !def.SupportsMultipleSelection && !ExecutionController.Instance.Target.TargetsSingleComputer;
                    if (selectSingleComputerMessage)
                    {
                        def.StateMessage = "This command can only be used when a single computer has been selected.";
                    }
                    else if (!def.IsAllowedToRun)
                    {
                        def.StateMessage = def.DisallowedReason;
                    }
                    else
                    {
                        //default state
                        e.CanExecute = true;
                    }
                }
            }
            catch (Exception ex)
            {
                WpfErrorDialog.DisplayError(ex);
            }
        }
    }
}
