using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace Dalnovik.SetupAssistant.View
{
	/// <summary>
	/// A dialog displaying information for an exception.
	/// </summary>
	public partial class ErrorDialog : Window
	{
		#region Fields

		// This caches the properties to ignore from System.Exception
		private static HashSet<string> _baseExceptionProperties;

		// The last known height of the window when the Details area was expanded, used to maintain the size when the window is 
		// collapsed and expanded again.
		private double? _lastExpandedHeight; 

		#endregion

		#region Constructors

		/// <summary>
		/// Intializes a new instance of the <see cref="ErrorDialog"/> class.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <param name="message">The message.</param>
		/// <param name="title">The title of the window.</param>
		private ErrorDialog(Exception exception, string message, string title)
		{
			this.InitializeComponent();

			if (!string.IsNullOrEmpty(title))
				this.Title = title;

			// The trailing blank line separates this message from the base exception message
			// appended below. Without an exception, the text simply ends in two newlines.
			if (!string.IsNullOrEmpty(message))
				this.txtError.Text = message + "\n\n";   // This is user-friendly error, an exception will be appended if passed in after.

			// GetBaseException returns the innermost exception, so the summary shows the root
			// cause. The details below list the chain from outermost to innermost.
			if (exception != null)
			{
				// This is the user friendly error message.
				this.txtError.Text += exception.GetBaseException().Message;
			}

			// Display the rest in the details area.
			Exception currentException = exception;
			StringBuilder info = new StringBuilder();

			// Each exception in the chain adds one block: message, extra properties, type name and
			// stack trace. An exception that was never thrown has a null StackTrace, and
			// AppendLine(null) writes only a newline.
			while (currentException != null)
			{
				ErrorDialog.AppendExceptionInfo(info, currentException);

				info.AppendLine();
				info.AppendLine(currentException.GetType().FullName);
				info.AppendLine();
				info.AppendLine(currentException.StackTrace);
				info.AppendLine();
				info.AppendLine();

				currentException = currentException.InnerException;
			}

			this.txtErrorDetails.Text = info.ToString();
		}

		#endregion

		#region Private Properties

		/// <summary>
		/// Built once on first use and then reused. Only names are stored, so a derived property
		/// that hides an Exception property with the same name is also skipped.
		/// </summary>
		private static HashSet<string> BaseExceptionProperties
		{
			get
			{
				if (_baseExceptionProperties == null)
				{
					// Cache the properties of the System.Exception base class since we don't want to display them at this time.
					_baseExceptionProperties = new HashSet<string>();

					foreach (var property in typeof(Exception).GetProperties())
					{
						_baseExceptionProperties.Add(property.Name);
					}
				}

				return _baseExceptionProperties;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the details are visible or not.
		/// </summary>
		/// <value><c>true</c> if the details are visible; otherwise, <c>false</c>.</value>
		private Boolean IsDetailsVisible
		{
			get
			{
				return this.txtErrorDetails.Visibility == Visibility.Visible;
			}
			set
			{
				// Acts only on a real change. Setting the current value again does nothing, so
				// HideDetails cannot overwrite the remembered height twice.
				if (this.IsDetailsVisible && !value)
				{
					// We need to reduce the size of the window and hide the details section.
					this.HideDetails();
				}
				else if (!this.IsDetailsVisible && value)
				{
					// We need to show the details box and increase the size of the window.
					this.ShowDetails();
				}
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Displays an exception.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <param name="title">The title.</param>
		public static void DisplayError(Exception exception, String title)
		{
			DisplayError(exception, message: null, title: title);
		}

		/// <summary>
		/// Displays an exception.
		/// </summary>
		/// <param name="exception">The exception.</param>
		public static void DisplayError(Exception exception)
		{
			DisplayError(exception, message: null, title: null);
		}

		/// <summary>
		/// Displays a message and title.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		public static void DisplayError(String message, String title)
		{
			DisplayError(exception: null, message: message, title: title);
		}

		/// <summary>
		/// Displays the specified message.
		/// </summary>
		/// <param name="message">The message.</param>
		public static void DisplayError(String message)
		{
			DisplayError(exception: null, message: message, title: null);
		}

		/// <summary>
		/// Displays the specified exception information.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		public static void DisplayError(Exception exception, string message, string title)
		{
			// With an active window the dialog is owned by it and centred over it. Otherwise it is
			// centred on the screen.
			Window activeWindow = ViewServices.ActiveWindow;
			string dialogTitle = string.IsNullOrEmpty(title) ? "Error" : title;

			ErrorDialog d = new ErrorDialog(exception, message, dialogTitle);

			if (activeWindow == null)
			{
				d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}
			else
			{
				d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				d.Owner = activeWindow;
			}

			d.Title = dialogTitle;

			d.ShowInTaskbar = false;

			d.ShowDialog();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Lists the public properties a subclass adds beyond System.Exception, skipping null or
		/// empty values, e.g. "ParamName = path" for an ArgumentException. A getter that throws
		/// makes GetValue throw while the dialog is being built.
		/// </summary>
		private static void AppendExceptionInfo(StringBuilder info, Exception exception)
		{
			info.AppendLine(exception.Message);
			info.AppendLine();

			// First look at any other simple properties of the exception type e.g. ArgumentException.ParamName (short circuit any base class)
			foreach (var property1 in exception.GetType().GetProperties())
			{
				if (!ErrorDialog.BaseExceptionProperties.Contains(property1.Name))
				{
					object val = property1.GetValue(exception, null);
					if (val != null && !string.IsNullOrEmpty(val.ToString()))
						info.AppendFormat("{0} = {1}\n", property1.Name, val);
				}
			}

			// Handle ReflectionTLE in detail however.
			ReflectionTypeLoadException loaderException = exception as ReflectionTypeLoadException;
			// Each loader message goes on its own line, indented by a tab.
			if (loaderException != null)
			{
				// Append each exception we could not load a type for.
				info.Append(loaderException.LoaderExceptions.Select(ex => ex.Message).Aggregate(string.Empty, (current, next) => current + "\t" + next + "\n"));
			}
		}

		private void ShowDetails()
		{
			// Expand the window by the height of the text box in the details area.
			this.txtErrorDetails.Visibility = Visibility.Visible;

#pragma warning disable 0612
			// Expanded mode needs at least 300 units. The window grows to that minimum but is
			// never shrunk here.
			this.MinHeight = 300;
			if (this.Height < this.MinHeight)
				this.Height = this.MinHeight;

#pragma warning restore 0612

			// If we have cached a previous height and it's larger than the current window height then let's use that instead.
			if (this._lastExpandedHeight.HasValue && this._lastExpandedHeight > this.ActualHeight)
				this.Height = this._lastExpandedHeight.Value;

			this.btnToggleDetails.Content = "_Hide Details";
		}

		private void HideDetails()
		{
			// Recorded before collapsing so that expanding again can restore this height.
			this._lastExpandedHeight = this.ActualHeight;

			// Compute the size of the detail area.
			double height = this.txtErrorDetails.ActualHeight + this.txtErrorDetails.Margin.Top + this.txtErrorDetails.Margin.Bottom;

			this.txtErrorDetails.Visibility = Visibility.Collapsed;

#pragma warning disable 0612
			this.MinHeight = 200;
			this.Height = Math.Max(this.Height - height, this.MinHeight);
#pragma warning restore 0612
			this.btnToggleDetails.Content = "_Show Details";
		}

		#endregion

		#region Event Handlers

		private void btnToggleDetails_Click(object sender, RoutedEventArgs e)
		{
			this.IsDetailsVisible = !this.IsDetailsVisible;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Collapses only if the details box starts out visible. That collapse also records the
			// loaded height as the expanded height.
			this.IsDetailsVisible = false;
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		#endregion
	}
}
