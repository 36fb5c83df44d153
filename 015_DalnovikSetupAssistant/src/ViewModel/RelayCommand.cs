/*
 * Adapts delegates to the WPF ICommand interface. Execute calls the required action, and
 * CanExecute calls the optional predicate, returning true when there is none. CanExecuteChanged is
 * hooked to CommandManager.RequerySuggested, so WPF re-queries availability on its own input
 * events instead of waiting for explicit raises.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class RelayCommand : ICommand
	{
		private readonly Action<object> _execute;
		private readonly Predicate<object> _canExecute;
		
        public RelayCommand(Action<object> execute)
            : this(execute, null)
		{
		}

		public RelayCommand(Action<object> execute, Predicate<object> canExecute)
		{
			if (execute == null)
				throw new ArgumentNullException("execute");
			
			_execute = execute;
			_canExecute = canExecute;
		}


		[DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
            return _canExecute == null || _canExecute(parameter);
		}

		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public void Execute(object parameter)
		{
		    _execute(parameter);
		}
	}
}
