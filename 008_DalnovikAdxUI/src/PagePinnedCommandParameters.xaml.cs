/*
 * Wizard page for pinned-command parameters: its Next button reads Save, and its browse button
 * puts the path of a file picked in a CSV/text dialog into the customPropertyFile text box.
 */
using System.Windows;
using Microsoft.Win32;
using Dalnovik.Adx.UI.PowerShellParser;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
	/// <summary>
	/// Interaction logic for PagePinnedCommandParameters.xaml
	/// </summary>
	public partial class PagePinnedCommandParameters : WizardPage
	{
		public PagePinnedCommandParameters()
		{
			InitializeComponent();
		}

		public override string NextButtonText
		{
			// The underscore makes S the button's WPF access key.
			get { return "_Save"; }
		}

		private void Click_BrowseCustomFile(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = "Csv Files (*.csv;*.txt)|*.csv;*.txt|All Files (*.*)|*.*";

			bool? goodResult = dlg.ShowDialog(Application.Current.MainWindow);

			// ShowDialog returns a nullable bool, and only true means a file was picked, so a
			// cancelled or closed dialog leaves the text box unchanged.
			if (goodResult == true)
			{
				this.customPropertyFile.Text = dlg.FileName;
			}
		}

	}
}
