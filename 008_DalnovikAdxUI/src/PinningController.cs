/*
 * Lazily created singleton that backs the pinned-command wizard and serves as DataContext for its
 * two pages. It holds the pinned-command list, loaded on first access through
 * PinnedCommandManager, and the command being edited. InitializePinningWizard must run before
 * NewPinnedCommand, EditPinnedCommand or a wizard finish, since these use the stored wizard.
 * Creating or editing sets CurrentPinnedCommand and moves to the next page, and finishing saves
 * that command and returns to the first page. Load, edit, delete and save failures are shown in an
 * error dialog rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Dalnovik.Diagnostics;


namespace Dalnovik.Adx.UI {
   internal class PinningController : INotifyPropertyChanged {
      private static PinningController _instance;
      private PinnedCommand _currentPinnedCommand;
      private ObservableCollection<PinnedCommand> _pinnedCommands;
      private Wizard _pinnedCommandsWizard;


      /// <summary>
      /// Created on first access and then reused for the rest of the process.
      /// </summary>
      public static PinningController Instance { get { return _instance ?? (_instance = new PinningController()); } }


      public ObservableCollection<PinnedCommand> PinnedCommands {
         get {
            if (_pinnedCommands == null) {
               // If loading throws, the field stays null, so this access returns null and the next
               // access tries again.
               try { _pinnedCommands = PinnedCommandManager.LoadPinnedCommands(); }
               catch (Exception exception) { WpfErrorDialog.DisplayError(exception); }
            }
            return _pinnedCommands;
         }
      }


      public PinnedCommand CurrentPinnedCommand {
         get {
            return _currentPinnedCommand;
         }
         set {
            _currentPinnedCommand = value;
            OnPropertyChanged("CurrentPinnedCommand");
         }
      }


      public void InitializePinningWizard(Wizard pinningWizard) {
         Tracer.LogEntrance(pinningWizard);
         // Only a wizard without pages is set up, so a repeated call adds no duplicate pages and
         // no second Finished subscription.
         if (pinningWizard.Pages.Count == 0) {
            _pinnedCommandsWizard = pinningWizard;
            AddWizardPage(pinningWizard, new PagePinnedCommands());
            AddWizardPage(pinningWizard, new PagePinnedCommandParameters());
            _pinnedCommandsWizard.Finished += WizardFinished;
            pinningWizard.DisplayFirstPage();
         }
         Tracer.LogExit();
      }


      private void AddWizardPage(Wizard wizard, WizardPage page) {
         wizard.AddPage(page);
         // Pages bind to the controller, which is how they see CurrentPinnedCommand and
         // PinnedCommands.
         page.DataContext = this;
      }


      private void WizardFinished(object sender, System.EventArgs eventArgs) {
         SavePinnedCommand(CurrentPinnedCommand);
         _pinnedCommandsWizard.DisplayFirstPage();
      }


      internal void EditPinnedCommand(PinnedCommand command) {
         Tracer.LogEntrance(command);
         try {
            CurrentPinnedCommand = command;
            _pinnedCommandsWizard.GoToNextPage();
         }
         catch (Exception exception) { WpfErrorDialog.DisplayError(exception); }
         Tracer.LogExit();
      }

      private void OnPropertyChanged(string property) {
         if (PropertyChanged != null) 
            PropertyChanged(this, new PropertyChangedEventArgs(property));
      }


      public event PropertyChangedEventHandler PropertyChanged;

      public void DeletePinnedCommand(PinnedCommand pinnedCommand) {
         Tracer.LogEntrance(pinnedCommand);
         try {
            PinnedCommands.Remove(pinnedCommand);

            PinnedCommandManager.DeletePinnedCommand(pinnedCommand, @"Software\Dalnovik\Caltafen Adx\PinnedCommands");
         }
         catch (Exception exception) { WpfErrorDialog.DisplayError(exception); }
         Tracer.LogExit();
      }

      public void NewPinnedCommand() {
         CurrentPinnedCommand = new PinnedCommand("New pinned command", false);
         _pinnedCommandsWizard.GoToNextPage();
      }

      public void SavePinnedCommand(PinnedCommand pinnedCommand) {
         try {
            // An existing command is removed and added again, which moves it to the end of the
            // list; a new one is only added.
            if (!pinnedCommand.IsNew) {
               PinnedCommands.Remove(pinnedCommand);
            }
            PinnedCommands.Add(pinnedCommand);

            PinnedCommandManager.SavePinnedCommand(pinnedCommand);
         }
         catch (Exception exception) {
            WpfErrorDialog.DisplayError(exception);
         }
      }
   }
}
