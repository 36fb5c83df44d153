using System;
using System.Text;
using System.Windows;

using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Shows an exception to the user: the message of its innermost exception, then the type and
    /// message of each exception of the chain. The exception is traced as well.
    /// </summary>
    public static class WpfErrorDialog
    {
        public static void DisplayError(Exception exception)
        {
            DisplayError(exception, false);
        }

        /// <param name="exception">The exception to show.</param>
        /// <param name="isFatal">True when the application ends after this error.</param>
        public static void DisplayError(Exception exception, bool isFatal)
        {
            Tracer.Log(exception);

            var text = new StringBuilder(exception.GetBaseException().Message);
            text.AppendLine();
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine();
                text.AppendFormat("{0}: {1}", current.GetType().FullName, current.Message);
            }

            if (isFatal)
            {
                text.AppendLine();
                text.AppendLine();
                text.Append("The application has to close.");
            }

            MessageBox.Show(text.ToString(), isFatal ? "Fatal error" : "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
