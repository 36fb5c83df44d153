/*
 * Implements a paged wizard host: pages are appended to an internal list, and a current index
 * chooses which one sits in MainContentBorder. Back and forward moves go through TryDisplayPage,
 * which lets the current page veto the move through PageChangingEventArgs.Cancel. DisplayPage then
 * swaps the content, sets button visibility and the Next caption from the page's flags, records
 * the new index and calls the page's own DisplayPage. Routed command handlers drive navigation,
 * raising Finished on the last page and Cancel on stop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Resources;

using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
	public class PageChangedEventArgs : EventArgs
	{
		public PageChangedEventArgs(WizardPage newPage, Int32 newPageIndex)
		{
			this.NewPage = newPage;
			this.NewPageIndex = newPageIndex;
		}
		public WizardPage NewPage { get; private set; }
		public Int32 NewPageIndex { get; private set; }
	}

	public class PageChangingEventArgs : EventArgs
	{
		public PageChangingEventArgs(WizardPage currentPage, WizardPage newPage, Int32 currentPageIndex, Int32 newPageIndex)
		{
			this.CurrentPage = currentPage;
			this.NewPage = newPage;
			this.NewPageIndex = newPageIndex;
			this.CurrentPageIndex = currentPageIndex;
		}
		public WizardPage CurrentPage { get; private set; }
		public WizardPage NewPage { get; private set; }
		public Int32 CurrentPageIndex { get; private set; }
		public Int32 NewPageIndex { get; private set; }
		/// <summary>
		/// TryDisplayPage reads this after calling the current page's OnMovingToNext or
		/// OnMovingToPrevious and, if it is true, leaves the wizard on the current page.
		/// </summary>
		public Boolean Cancel { get; set; }
	}

	public partial class Wizard : System.Windows.Controls.UserControl
	{
		#region constructors
		public Wizard()
		{
			InitializeComponent();
			Pages = new List<WizardPage>();
		}
		#endregion constructors

		#region private fields
		/// <summary>
		/// Starts at 0 even before any page is added; CurrentPage bounds-checks it and returns null
		/// while the list is empty.
		/// </summary>
		private Int32 _currentPageIndex = 0;
		private const String DefaultNextText = "_Next";
		#endregion private fields

		#region properties
		internal List<WizardPage> Pages { get; private set; }

		public WizardPage CurrentPage
		{
			get
			{
				if (_currentPageIndex >= 0 && _currentPageIndex < Pages.Count)
					return Pages[_currentPageIndex];
				else
					return null;
			}
		}

		private Boolean IsOnLastPage
		{
			get { return _currentPageIndex == Pages.Count - 1; }
		}
		#endregion properties

		#region public methods

		public Int32 AddPage(WizardPage page)
		{
			Pages.Add(page);
			page.Wizard = this;

			return Pages.IndexOf(page);
		}

		public void GoToNextPage()
		{
            Tracer.LogEntrance();
            // With 3 pages and the index at 2, the check 2 < 2 fails and nothing happens; moving
            // past the last page is handled by BrowseForwardExecuted raising Finished.
            if (_currentPageIndex < Pages.Count - 1)
			{
				var currentIndex = _currentPageIndex;
				var newIndex = _currentPageIndex + 1;
				TryDisplayPage(currentIndex, newIndex);
			}
            Tracer.LogExit();
		}

        public void DisplayFirstPage()
        {
            Tracer.LogEntrance();
            // Goes straight to DisplayPage, skipping the page-change hooks, and needs at least one
            // page, since the list indexer throws on an empty list.
            DisplayPage(0); // The first page.
            Tracer.LogExit();
        }

		public void GoToPreviousPage()
		{
            Tracer.LogEntrance();
			if (_currentPageIndex > 0)
			{
				var currentIndex = _currentPageIndex;
				var newIndex = _currentPageIndex - 1;
				TryDisplayPage(currentIndex, newIndex);
			}
            Tracer.LogExit();
		}
		#endregion public members

		#region events

		public event EventHandler Cancel;
		private void CanBrowseBackExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = this.CurrentPage != null && this.CurrentPage.HasPreviousButton;
		}

		private void BrowseForwardExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (IsOnLastPage)
				OnFinished();
			else
				GoToNextPage();
		}

		public event EventHandler<EventArgs> Finished;
		private void OnFinished()
		{
			if (Finished != null)
				Finished(this, EventArgs.Empty);
		}

		private void BrowseBackExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			GoToPreviousPage();
		}

		private void CanBrowseForwardExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = this.CurrentPage != null && this.CurrentPage.HasNextButton;
		}

		private void CanBrowseStopExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		private void BrowseStopExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// If someone has wired up to the Cancel event, then we'll assume they know what they'll doing.
			if (Cancel != null)
				Cancel(this, EventArgs.Empty);
		}

		private void CanWizardActionExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = this.CurrentPage != null && this.CurrentPage.HasExtraButton;
		}

		private void WizardActionExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (this.CurrentPage != null)
				this.CurrentPage.ExtraButtonClicked();
		}

		#endregion events

		#region private methods
		private void TryDisplayPage(int currentIndex, int newIndex)
		{
			var currentPage = Pages[currentIndex];
			var newPage = Pages[newIndex];

			var args = new PageChangingEventArgs(currentPage, newPage, currentIndex, newIndex);

			// Only the current page is consulted, and only for the direction of travel; when both
			// indexes are equal neither hook runs and the page is simply redisplayed.
			if (newIndex < currentIndex)
			{
				currentPage.OnMovingToPrevious(args);
				if (args.Cancel)
					return;
			}
			if (newIndex > currentIndex)
			{
				currentPage.OnMovingToNext(args);
				if (args.Cancel)
					return;
			}

			DisplayPage(newIndex);
		}

		public void DisplayPage(int newIndex)
		{
			DisplayPage(Pages[newIndex]);
		}

		public void DisplayPage(WizardPage page)
		{
            Tracer.LogEntrance(page);
            MainContentBorder.Child = page;
			// Hidden rather than Collapsed keeps each button's layout slot, so the other buttons
			// stay in place as pages change.
			btnBack.Visibility = page.HasPreviousButton ? Visibility.Visible : Visibility.Hidden;
			btnNext.Visibility = page.HasNextButton ? Visibility.Visible : Visibility.Hidden;
			btnCancel.Visibility = page.HasCancelButton ? Visibility.Visible : Visibility.Hidden;
			btnExtra.Visibility = page.HasExtraButton ? Visibility.Visible : Visibility.Hidden;

			// An empty or null NextButtonText falls back to _Next, where the underscore marks N as
			// the access key.
			var nextText = string.IsNullOrEmpty(page.NextButtonText) ? DefaultNextText : page.NextButtonText;
			btnNext.Content = nextText;
			btnNext.SetValue(AccessText.TextProperty, nextText);

			// The index is recomputed from the list rather than passed in, so displaying a page
			// that was never added sets it to -1 and CurrentPage then returns null.
			_currentPageIndex = Pages.IndexOf(page);
			page.DisplayPage();
            Tracer.LogExit();
		}
		#endregion private methods
	}
}
