using System;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	/// <summary>
	/// Shows an error to the user of a Windows Forms program: a message, an exception's message, or
	/// both, in an error message box.
	/// </summary>
	public static class ErrorDialog
	{
		private const string Title = "Error";

		public static void DisplayError(string message)
		{
			DisplayError(null, null, message);
		}

		public static void DisplayError(Exception exception)
		{
			DisplayError(null, exception, null);
		}

		/// <summary>
		/// Shows the message followed by the exception's innermost message, in front of owner when
		/// one is given (null for none, e.g. from a worker thread).
		/// </summary>
		public static void DisplayError(Control owner, Exception exception, string message)
		{
			string text = message ?? string.Empty;
			if (exception != null)
			{
				text += (text.Length > 0 ? Environment.NewLine + Environment.NewLine : string.Empty) + exception.GetBaseException().Message;
			}

			if (owner != null)
				MessageBox.Show(owner, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
			else
				MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
