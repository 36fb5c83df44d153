/*
 * Wizard page listing pinned commands that hides its Previous, Cancel and Next buttons and hands
 * the Open, Delete and New routed commands to the shared PinningController instance.
 */
using System.Windows.Input;

namespace Dalnovik.Adx.UI
{
	/// <summary>
	/// Interaction logic for PagePinnedCommands.xaml
	/// </summary>
	public partial class PagePinnedCommands : WizardPage
	{
		public PagePinnedCommands()
		{
			InitializeComponent();
		}

		public override bool HasPreviousButton
		{
			get
			{
				return false;
			}
		}

		public override bool HasCancelButton
		{
			get
			{
				return false;
			}
		}

		public override bool HasNextButton
		{
			get
			{
				return false;
			}
		}

		private void OpenExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// The as cast gives null when the command parameter is not a PinnedCommand, and that
			// null is passed to the controller as is.
			PinnedCommand command = e.Parameter as PinnedCommand;
			PinningController.Instance.EditPinnedCommand(command);
		}

		private void CanOpenExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// This and the other CanExecute handlers always return true, so none of the three
			// commands is ever disabled, whatever its parameter.
			e.CanExecute = true;
		}

		private void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			PinnedCommand command = e.Parameter as PinnedCommand;
			PinningController.Instance.DeletePinnedCommand(command);
		}

		private void CanDeleteExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		private void NewExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			PinningController.Instance.NewPinnedCommand();
		}

		private void CanNewExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}
	}
}
