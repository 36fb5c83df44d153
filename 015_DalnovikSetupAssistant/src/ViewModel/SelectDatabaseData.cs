/*
 * Holds the database instance the user chose, requires it to be non-empty, and writes it to the
 * step's inputs under DatabaseInstance.
 */
using System;

using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
	internal class SelectDatabaseData : DialogData
	{
		private string _selectedDatabase;

		public string SelectedDatabase
		{
			get
			{
				return _selectedDatabase;
			}
			set
			{
				// Raises the notification only when the value really changes.
				if (value != _selectedDatabase)
				{
					_selectedDatabase = value;
					OnPropertyChanged("SelectedDatabase");
				}
			}
		}

		#region DialogData Members

		public override bool Validate(out string message)
		{
			if (String.IsNullOrEmpty(SelectedDatabase))
			{
				message = "You have to select a database";
				return false;
			}

			message = String.Empty;
			return true;
		}

		public override void SetUserInput(StepBase stepBase)
		{
			// The indexer assignment overwrites any earlier value stored under this key.
			stepBase.InputProperties["DatabaseInstance"] = SelectedDatabase;
		}

		#endregion
	}
}
