using System;
using System.Windows.Controls;

namespace Dalnovik.Adx.UI {
   /// <summary>
   /// Base for pages hosted by a Wizard. Subclasses override the virtual members to choose which
   /// buttons appear, the Next label and the content panel.
   /// </summary>
   public class WizardPage : UserControl {
      #region Private Fields

      /// <summary>
      /// The underscore makes N the access key of the Next button.
      /// </summary>
      private string _nextButtonText = "_Next";

      #endregion Private Fields

      #region Public Properties

      public Wizard Wizard { get; set; }

      public virtual bool HasNextButton { get { return true; } }

      public virtual bool HasPreviousButton { get { return true; } }

      public virtual bool HasCancelButton { get { return true; } }

      public virtual string NextButtonText { get { return _nextButtonText; } }

      /// <summary>
      /// Null unless a subclass supplies a panel.
      /// </summary>
      public virtual Panel ContentContainer { get { return null; } }

      public virtual bool HasExtraButton { get { return false; } }

      #endregion Public Properties

      #region Public Methods

      public void SetNextButtonText(string value) { _nextButtonText = value; }

      /// <summary>
      /// PageDisplayed handlers run before the page's own Show override.
      /// </summary>
      internal void DisplayPage() {
         if (PageDisplayed != null) { PageDisplayed(this, new PageDisplayedEventArgs(this)); }
         Show();
      }

      #endregion Public Methods

      #region Event Handlers

      /// <summary>
      /// Is raised after the page is displayed by the wizard
      /// </summary>
      public event EventHandler<PageDisplayedEventArgs> PageDisplayed;

      /// <summary>
      /// Is raised before the wizard displays the previous page
      /// </summary>
      public event EventHandler<PageChangingEventArgs> MovingToPrevious;

      /// <summary>
      /// Is raised before the wizard displays the next page
      /// </summary>
      public event EventHandler<PageChangingEventArgs> MovingToNext;

      #endregion Event Handlers

      #region Public Virtual Methods

      public virtual void Show() { }

      public virtual void ExtraButtonClicked() { }

      #endregion Public Virtual Methods

      #region Event Raisers

      /// <summary>
      /// Handlers get the same args object the caller passed, so any change they make to it is
      /// visible to the caller afterwards.
      /// </summary>
      public void OnMovingToPrevious(PageChangingEventArgs eventArgs) { if (MovingToPrevious != null) { MovingToPrevious(this, eventArgs); } }

      public void OnMovingToNext(PageChangingEventArgs eventArgs) { if (MovingToNext != null) { MovingToNext(this, eventArgs); } }

      #endregion Event Raisers
   }

   /// <summary>
   /// Provides access to data concerning the page that is just about to be displayed by the wizard
   /// </summary>
   public class PageDisplayedEventArgs : EventArgs {
      #region Construction

      /// <summary>
      /// Container object that is passed to PageDisplayed event
      /// </summary>
      /// <param name="page">Wizard page just about to be displayed</param>
      public PageDisplayedEventArgs(WizardPage page) { Page = page; }

      #endregion Construction

      #region Data

      /// <summary>
      /// Gets the WizardPage currently being displayed
      /// </summary>
      public WizardPage Page { get; private set; }

      #endregion Data
   }
}
