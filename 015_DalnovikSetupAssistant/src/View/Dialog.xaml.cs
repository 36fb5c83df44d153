/*
 * Shows a DialogData object as a modal dialog's data context and can swap the content template for
 * a named resource. The dialog closes with a true result only when the data passes its own
 * validation. DisplayDialog calls BeginEdit on the data before showing the dialog and returns
 * whether the user confirmed.
 */
using System;
using System.Windows;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.View
{
	/// <summary>
	/// Interaction logic for Dialog.xaml
	/// </summary>
	public partial class Dialog
	{
		private readonly DialogData _dialogData;

		public Dialog()
		{
			InitializeComponent();
			// Once loaded, keyboard focus moves forward from the window to the next focusable
			// element, so typing starts inside the dialog's content.
			Loaded += (sender, e) => MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
		}

		public Dialog(DialogData dialogData)
			: this(dialogData, null)
		{
		}

		public Dialog(DialogData dialogData, string dataTemplateName)
			: this()
		{
			_dialogData = dialogData;
			DataContext = dialogData;

			if (!String.IsNullOrEmpty(dataTemplateName))
			{
				// A resource that is not a DataTemplate fails the cast, and the content keeps its
				// default template.
				var dataTemplate = FindResource(dataTemplateName) as DataTemplate;

				if (dataTemplate != null)
				{
					content.ContentTemplate = dataTemplate;
				}
			}
		}

		public static bool DisplayDialog(Window window, DialogData dialogData, string dialogTitle)
		{
			var dialog = new Dialog(dialogData) { Title = dialogTitle, Owner = window };
			dialogData.BeginEdit();
			var dialogResult = dialog.ShowDialog();

			// ShowDialog returns a nullable bool, so both null and false count as a cancel.
			if (dialogResult.HasValue && dialogResult.Value)
			{
				return true;
			}

			return false;  // Cancel'ed
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			string message;

			// When validation fails, the dialog stays open and shows the validation message.
			if (_dialogData.Validate(out message))
			{
				DialogResult = true; ;
				Close();
			}
			else
			{
				MessageBox.Show(this, message, "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
	}
}
