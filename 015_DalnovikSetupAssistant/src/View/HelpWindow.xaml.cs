using System;
using System.Windows;

namespace Dalnovik.SetupAssistant.View
{
	/// <summary>
	/// Shows a help file (HTML) of the products.
	/// </summary>
	public partial class HelpWindow : Window
	{
		public HelpWindow()
		{
			InitializeComponent();
		}

		public void Display(Uri uri)
		{
			browser.Navigate(uri);
		}
	}
}
