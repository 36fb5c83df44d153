using System.Linq;
using System.Windows;

namespace Dalnovik.SetupAssistant.View
{
	/// <summary>
	/// The GUI's services for the views and dialogs: the window a dialog is shown in front of, and
	/// the start of the help handling.
	/// </summary>
	public static class ViewServices
	{
		/// <summary>
		/// Starts the handlers that show help files in the help window.
		/// </summary>
		public static void Initialize()
		{
			HelpController.Initialize();
		}

		/// <summary>
		/// The program's active window, or else its main window; null when it has no window (as in
		/// the automated mode).
		/// </summary>
		public static Window ActiveWindow
		{
			get
			{
				var application = Application.Current;
				if (application == null)
					return null;
				return application.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? application.MainWindow;
			}
		}
	}
}
