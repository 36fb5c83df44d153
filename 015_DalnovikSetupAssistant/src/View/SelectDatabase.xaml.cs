/*
 * Lists database server instance names for the user to pick from. The lookup runs on a
 * BackgroundWorker so the UI stays responsive. Checking a radio button clears the list, shows a
 * placeholder, sets the wait cursor and starts the lookup, passing whether only local servers are
 * wanted. When the lookup finishes, the list is filled or the error is shown. The result is cached
 * in a static field shared by every instance, so a newly created control fills its list from the
 * last lookup without querying again. The selected server name is pushed into the
 * SelectDatabaseData view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.View
{
	/// <summary>
	/// Interaction logic for SelectDatabase.xaml
	/// </summary>
	public partial class SelectDatabase : UserControlBase
	{
		/// <summary>
		/// Static cache shared by all SelectDatabase instances; it stays null until the first
		/// successful lookup.
		/// </summary>
		private static List<string> _servers;

		public SelectDatabase()
		{
			InitializeComponent();

			if (_servers != null)
			{
				PopulateServerList();
			}
		}

		private void GetServers()
		{
			// The panel is disabled while a lookup runs, and both completion paths enable it
			// again.
			LoadServerStackPanel.IsEnabled = false;
			var worker = new BackgroundWorker();
			worker.DoWork += worker_DoWork;
			worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			// The radio button's checked state is the worker argument; worker_DoWork reads it back
			// as a bool.
			worker.RunWorkerAsync(LocalServersRadionButton.IsChecked);
		}

		/// <summary>
		/// Runs on the worker thread and only produces e.Result; all UI updates happen in the
		/// completion handler.
		/// </summary>
		private static void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			var localServersOnly = (bool)e.Argument;
			e.Result = SetupDbServices.GetDatabaseServerInstanceNames(localServersOnly);
		}

		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// On failure, the list is emptied (removing the placeholder), and the cached _servers
			// is left unchanged.
			if (e.Error != null)
			{
				ErrorDialog.DisplayError(e.Error);
				DatabasesListView.Items.Clear();
				LoadServerStackPanel.IsEnabled = true;
				Cursor = null;
				return;
			}
			_servers = (List<string>)e.Result;
			PopulateServerList();
		}

		private void PopulateServerList()
		{
			DatabasesListView.Items.Clear();
			foreach (var server in _servers) DatabasesListView.Items.Add(server);
			LoadServerStackPanel.IsEnabled = true;
			Cursor = null;
		}

		private void DatabasesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var viewModel = DataContext as SelectDatabaseData;
			// Clearing the list leaves SelectedItem null, and the exception from ToString is
			// absorbed, so the view model keeps its previous value.
			try { viewModel.SelectedDatabase = DatabasesListView.SelectedItem.ToString(); }
			catch { }
		}

		private void RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// The check covers a Checked event raised before DatabasesListView exists.
			if (DatabasesListView != null)
			{
				DatabasesListView.Items.Clear();
				DatabasesListView.Items.Add("Loading servers...");
			}

			Cursor = Cursors.Wait;
			GetServers();
		}
	}
}
