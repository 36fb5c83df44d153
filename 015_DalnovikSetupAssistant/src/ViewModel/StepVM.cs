/*
 * Serves as the general view model for one setup step. It wraps a StepBase, registers it with
 * PropertyDependencyManager when constructed, and exposes the step's display properties and
 * commands to the view. Most properties read through to the step on every access, so they show the
 * step's current state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Dalnovik.DependencyManagement;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    internal class StepVM : ViewModelBase
    {
        public StepVM(StepBase stepBase)
        {
            Item = stepBase;
            PropertyDependencyManager.Register(stepBase);
        }

        public StepBase Item
        {
            get;
            private set;
        }

        public string ReadMoreFile
        {
            get { return Item.Properties["ReadMoreFile"]; }
        }
        public string CheckBoxText
        {
            get { return Item.CheckBoxText; }
        }
        public bool IsCheckBoxVisible
        {
            get { return !string.IsNullOrEmpty(Item.CheckBoxText); }
        }
        public bool IsChecked
        {
            get { return Item.IsChecked; }
            set { Item.IsChecked = value; }
        }
        public bool StepVisible
        {
            get { return Item.StepVisible; }
        }
        public bool HasValidReadMoreLink
        {
            get { return Item.HasValidReadMoreLink; }
        }

        /// <summary>
        /// Each read creates a new command. Help is enabled only while the step reports a valid
        /// read-more link.
        /// </summary>
        public ICommand DisplayHelpCommand
        {
            get
            {
                return new RelayCommand(x => 
                                        VMServices.DisplayHelp(ReadMoreFile), 
                                        x => Item.HasValidReadMoreLink);
            }
        }
        public ICommand ActionCommand
        {
            get
            {
                return new RelayCommand(x => Execute());
            }
        }

        public bool IsFinalStep
        {
            get { return Item.IsFinalStep; }
        }

        /// <summary>
        /// Any exception from the step's ExecuteCommand is shown through VMServices with an empty
        /// title instead of being passed on to WPF.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Execute()
        {
            try
            {
                Item.ExecuteCommand();
            }
            catch (Exception ex)
            {
                VMServices.DisplayError(ex, string.Empty);
            }
        }
    }
}
