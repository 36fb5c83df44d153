/*
 * Confirmation dialog for stopping a running PowerShellHostExecutor. ShowDialog stores the
 * executor and resets the buttons and progress panel before showing the window modally. Yes
 * subscribes to ExecutionStopped and asks for an asynchronous stop, and the dialog closes with a
 * true result once the executor reports that it has stopped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace Dalnovik.Adx.UI {
   /// <summary>
   /// Interaction logic for StopExecutionDialog.xaml
   /// </summary>
   public partial class StopExecutionDialog : Window {
      PowerShellHostExecutor powerShellHostExecutor;

      public StopExecutionDialog() { InitializeComponent(); }


      public bool? ShowDialog(PowerShellHostExecutor executor) {
         powerShellHostExecutor = executor;
         ProgressPanel.Visibility = Visibility.Hidden;
         YesButton.IsEnabled = true;
         NoButton.IsEnabled = true;
         return base.ShowDialog();
      }

      void powerShellHostExecutor_ExecutionStopped(object sender, EventArgs e) {
         // Window members must be used on the UI thread, so the close goes synchronously through
         // the dispatcher.
         this.Dispatcher.Invoke(DispatcherPriority.Normal, new VoidDelegate(CloseOk));
      }

      private void CloseOk() {
         DialogResult = true;
         Close();
      }

      private void YesButton_Click(object sender, RoutedEventArgs e) {
         // The handler is attached before IsRunning is checked, so a stop that finishes right
         // after the check still closes the dialog.
         powerShellHostExecutor.ExecutionStopped += new EventHandler(powerShellHostExecutor_ExecutionStopped);
         YesButton.IsEnabled = false;
         NoButton.IsEnabled = false;
         ProgressPanel.Visibility = Visibility.Visible;
         this.Cursor = Cursors.Wait;

         if (powerShellHostExecutor.IsRunning) {
            // Execution is still running. Wait for ExecutionStopped
            powerShellHostExecutor.StopAsync();
         }
         else {
            // Execution already stopped, it completed just before YesButton_Click fired
            CloseOk();
         }
      }
   }
}
