using System.Windows;
using System.Windows.Controls;

using Dalnovik.SetupAssistant.View;
using Dalnovik.SetupAssistant.ViewModel;
using Microsoft.Win32;

namespace Dalnovik.SetupAssistant
{
	/// <summary>
	/// This is an invocation controller for asking the user for a file
	/// </summary>
	static class FileBrowser
	{
		public static void GetFileName(object sender, AskForFileEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog { Filter = e.FilterExpression };

            // When the user cancels, FilePath is left unchanged, so the caller keeps its previous
            // value.
            if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow).Value)
			{
                e.FilePath = dialog.FileName;
            }
		}
	}
}
