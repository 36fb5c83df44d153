/*
 * Shows one setup step as a row with a state icon, a header, information text, an optional help
 * link, an action button and a progress bar. The constructor copies configured values from
 * StepInformation.Properties onto public properties by reflection, starts a timer that animates
 * the working icon, and sets the Working state. Verify runs VerifyStep on a worker thread, and the
 * action button runs ApplyStepAction on the UI thread. Each StepState change raises events and
 * calls DrawState, which picks the icon, text, tooltip and button state. Setters marshal to the UI
 * thread through Invoke, and steps share data through a common property bag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalnovik.Diagnostics;
using Dalnovik.Gui;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.Steps
{
	public partial class StepBase : UserControl
	{
		/// <summary>
		/// Created once in the constructor and passed to Invoke when the matching setter is called
		/// from a thread other than the UI thread.
		/// </summary>
		private readonly DrawStateDelegate drawStateDelegate;
		private readonly UpdateInformationTextEventHandler updateInformationTextEventHandler;
		private readonly UpdateLabelTextDelegate updateLabelTextDelegate;
		/// <summary>
		/// When false, DrawState keeps the action button disabled in the RequiresAttention, Warning
		/// and Error states.
		/// </summary>
		private bool dependencyStepsCompleted;
		private string errorText;
		private string informationText;
		private string readMoreFile;
		private StepState stepState;
		private string successText;
		private string verifyingText;
		private string warningText;
		/// <summary>
		/// Holds the thread running StartVerify. Each Verify call stops the previous thread and
		/// replaces it.
		/// </summary>
		private Thread workerThread;
		private string workingText;
		private string requiresAttentionText;

		/// <summary>
		/// Virtual; the base class returns false.
		/// </summary>
		public virtual bool HideOnDependentStepSuccess
		{
			get
			{
				return false;
			}
		}

		public bool HasDependencySteps
		{
			get
			{
				return StepInformation.DependsOn.Count > 0;
			}
		}

		public bool DependencyStepsCompleted
		{
			get
			{
				return dependencyStepsCompleted;
			}
			set
			{
				dependencyStepsCompleted = value;
				// Redraws at once so the button follows the new value. DrawState marshals each of
				// its own UI updates.
				DrawState();
			}
		}

		public string ReadMoreFile
		{
			get
			{
				return readMoreFile;
			}
			set
			{
				readMoreFile = value;
				// Rechecked on every set. The link shows only when a file name is set and that
				// file exists in the Help folder.
				linkReadMore.Visible = AbsoluteReadMoreUrl != null && File.Exists(AbsoluteReadMoreUrl);
			}
		}

		private string AbsoluteReadMoreUrl
		{
			get
			{
				// Builds the startup path, then "\Help\", then the file name. Null or empty
				// readMoreFile yields null, which hides the link and fails the check in
				// DisplayHelp.
				return string.IsNullOrEmpty(readMoreFile) ? null : string.Format(CultureInfo.InvariantCulture, "{0}\\Help\\{1}", Application.StartupPath, readMoreFile);
			}
		}

		private static Bitmap SuccessImage
		{
			get
			{
				return Resources.Success;
			}
		}

		private static Bitmap RequiresAttentionImage
		{
			get
			{
				return Resources.RequiresAttention;
			}
		}

		/// <summary>
		/// Shown instead of RequiresAttentionImage when the step is Optional.
		/// </summary>
		private static Bitmap RequiresAttentionOptinalImage
		{
			get
			{
				return Resources.Help;
			}
		}

		private static Bitmap WorkingImage
		{
			get
			{
				return Resources.Working;
			}
		}

		/// <summary>
		/// Alternates with WorkingImage in timer_Tick to animate the working icon.
		/// </summary>
		private static Bitmap WorkingImage2
		{
			get
			{
				return Resources.Working2;
			}
		}

		private static Bitmap WarningImage
		{
			get
			{
				return Resources.Warning;
			}
		}

		private static Bitmap ErrorImage
		{
			get
			{
				return Resources.Error;
			}
		}

		public bool Optional { get; set; }

		public StepState StepState
		{
			get
			{
				return stepState;
			}

			set
			{
				// Assigning the current state does nothing: no event is raised and nothing is
				// redrawn.
				if (value != stepState)
				{
					stepState = value;
					// Events fire on the caller's thread and before the redraw. When StartVerify
					// sets the state, handlers run on the worker thread.
					NotifyStepStateChange();
					// Invoke blocks the worker thread until DrawState has finished on the UI
					// thread.
					if (InvokeRequired)
					{
						Invoke(drawStateDelegate);
					}
					else
					{
						DrawState();
					}
				}
			}
		}

		internal ComponentStep StepInformation { get; set; }

		/// <summary>
		/// Dictionary shared between steps. ReadInput reads it and WriteOutput writes it.
		/// </summary>
		private Dictionary<string, string> PropertyBag { get; set; }

		public bool DisableActionButtonOnSuccess { get; set; }

		/// <summary>
		/// This and the five text setters below only store the text, through UpdateLabelText on the
		/// UI thread. The new text is shown only when DrawState next runs.
		/// </summary>
		public string ErrorText
		{
			get
			{
				return errorText;
			}

			set
			{
				var param = new object[] { LabelTextTypes.Error, value };
				if (InvokeRequired)
				{
					Invoke(updateLabelTextDelegate, param);
				}
				else
				{
					UpdateLabelText(LabelTextTypes.Error, value);
				}
			}
		}

		public string RequiresAttentionText
		{
			get
			{
				return requiresAttentionText;
			}

			set
			{
				var param = new object[] { LabelTextTypes.RequiresAttention, value };
				if (InvokeRequired)
				{
					Invoke(updateLabelTextDelegate, param);
				}
				else
				{
					UpdateLabelText(LabelTextTypes.RequiresAttention, value);
				}
			}
		}

		public string VerifyingText
		{
			get
			{
				return verifyingText;
			}

			set
			{
				var param = new object[] { LabelTextTypes.Verifying, value };
				if (InvokeRequired)
				{
					Invoke(updateLabelTextDelegate, param);
				}
				else
				{
					UpdateLabelText(LabelTextTypes.Verifying, value);
				}
			}
		}

		public string SuccessText
		{
			get
			{
				return successText;
			}

			set
			{
				var param = new object[] { LabelTextTypes.Success, value };
				if (InvokeRequired)
				{
					Invoke(updateLabelTextDelegate, param);
				}
				else
				{
					UpdateLabelText(LabelTextTypes.Success, value);
				}
			}
		}

		public string WorkingText
		{
			get
			{
				return workingText;
			}

			set
			{
				var param = new object[] { LabelTextTypes.Working, value };
				if (InvokeRequired)
				{
					Invoke(updateLabelTextDelegate, param);
				}
				else
				{
					UpdateLabelText(LabelTextTypes.Working, value);
				}
			}
		}

		public string WarningText
		{
			get
			{
				return warningText;
			}

			set
			{
				var param = new object[] { LabelTextTypes.Warning, value };
				if (InvokeRequired)
				{
					Invoke(updateLabelTextDelegate, param);
				}
				else
				{
					UpdateLabelText(LabelTextTypes.Warning, value);
				}
			}
		}

		/// <summary>
		/// Unlike the state setters, this touches the button directly, so callers must be on the UI
		/// thread.
		/// </summary>
		public string ActionButtonText
		{
			get
			{
				return buttonAction.Text;
			}

			set
			{
				buttonAction.Text = value;
			}
		}

		public string HeaderText
		{
			get
			{
				return labelHeader.Text;
			}

			set
			{
				labelHeader.Text = value;
			}
		}

		[Category("Misc")]
		[DefaultValue(false)]
		public bool ActionButtonEnabled
		{
			get
			{
				return buttonAction.Enabled;
			}

			set
			{
				// Marshals through a BoolHandler lambda. Invoke returns only after the button has
				// been updated.
				if (buttonAction.InvokeRequired)
				{
					var param = new object[] { value };
					// ReSharper disable RedundantDelegateCreation
					buttonAction.Invoke(new BoolHandler(value1 => buttonAction.Enabled = value1), param);
					// ReSharper restore RedundantDelegateCreation
				}
				else
				{
					buttonAction.Enabled = value;
				}
			}
		}

		[Category("Misc")]
		[DefaultValue(false)]
		public bool ActionButtonVisible
		{
			get
			{
				return buttonAction.Visible;
			}

			set
			{
				if (buttonAction.InvokeRequired)
				{
					var param = new object[] { value };
					// ReSharper disable RedundantDelegateCreation
					buttonAction.Invoke(new BoolHandler(value1 => buttonAction.Visible = value1), param);
					// ReSharper restore RedundantDelegateCreation
				}
				else
				{
					buttonAction.Visible = value;
				}
			}
		}

		/// <summary>
		/// Toggles between 0 and 1 to choose the next animation frame.
		/// </summary>
		private int CurrentWorkingIconIndex { get; set; }

		/// <summary>
		/// Stores the text, then on the UI thread passes it to the virtual overload and recomputes
		/// the height.
		/// </summary>
		private string Information
		{
			get
			{
				return informationText;
			}

			set
			{
				informationText = value;
				if (InvokeRequired)
				{
					Invoke(updateInformationTextEventHandler);
				}
				else
				{
					UpdateInformationText();
				}
			}
		}

		public string StepPath
		{
			get { return StepInformation.Path; }
		}

		public bool IsFinalStep { get; set; }

		[SuppressMessage("Microsoft.Mobility", "CA1601:DoNotUseTimersThatPreventPowerStateChanges")]
		public StepBase(ComponentStep stepInformation, Dictionary<string, string> propertyBag)
		{
			// Runs first because FillProperties may set properties such as HeaderText that touch
			// the controls.
			InitializeComponent();

			DisableActionButtonOnSuccess = true;

			// The delegates must exist before any setter that may hand them to Invoke.
			drawStateDelegate += DrawState;
			updateLabelTextDelegate += UpdateLabelText;
			updateInformationTextEventHandler = UpdateInformationText;

			StepInformation = stepInformation;
			PropertyBag = propertyBag;

			FillProperties();

			// A step with no dependencies counts as having all dependencies completed.
			if (StepInformation.DependsOn.Count == 0)
			{
				DependencyStepsCompleted = true;
			}

			// Ticks every 100 ms. Each tick swaps the frame, so one full two-frame cycle takes 200
			// ms.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += timer_Tick;
			timer.Start();

			Layout += SetupStepBase_Layout;

			// The setter skips the redraw when the state is already Working, so DrawState is
			// called explicitly to paint the first state.
			StepState = StepState.Working;
			DrawState();

			Dock = DockStyle.Top;
			// Sets the field back through the setter so the link's visibility is recomputed. If
			// FillProperties set no file, the link is hidden.
			ReadMoreFile = readMoreFile;
		}

		/// <summary>
		/// Called on the worker thread started by Verify. Overrides should change the UI only
		/// through the marshalling members.
		/// </summary>
		public virtual void VerifyStep()
		{
			StepState = StepState.Success;
		}

		/// <summary>
		/// Called on the UI thread from btnAction_Click, which shows an error dialog and sets Error
		/// if it throws.
		/// </summary>
		public virtual void ApplyStepAction()
		{
			StepState = StepState.Success;
		}

		public string ReadInput(string propertyName)
		{
			// Two lookups: Properties maps the property name to a bag key, then the bag gives the
			// value. If either key is missing, a KeyNotFoundException is thrown.
			return PropertyBag[StepInformation.Properties[propertyName]];
		}

		public void WriteOutput(string propertyName, string value)
		{
			// The key is the step path joined directly to the property name, with no separator.
			string key = StepInformation.Path + propertyName;
			PropertyBag[key] = value;
		}

		public void Verify()
		{
			// Any running verification is stopped first. The Verifying state is set on the
			// caller's thread before the new thread starts.
			AbortVerify();
			StepState = StepState.Verifying;
			workerThread = new Thread(StartVerify);
			workerThread.Start();
		}

		public void AbortVerify()
		{
			if (workerThread != null && workerThread.IsAlive)
			{
				// Join waits until the aborted thread has ended. StartVerify swallows the
				// ThreadAbortException.
				workerThread.Abort();
				workerThread.Join();
			}
		}

		protected void StartProgress(int maxValue)
		{
			if (progressBar.InvokeRequired)
			{
				var param = new object[] { maxValue };
				// Calls itself again on the UI thread with the same maximum.
				progressBar.Invoke(new IntHandler(StartProgress), param);
			}
			else
			{
				progressBar.Maximum = maxValue;
				progressBar.Value = 0;
				progressBar.Visible = true;
			}
		}

		protected void IncreaseProgress()
		{
			if (progressBar.InvokeRequired)
			{
				progressBar.Invoke(new VoidHandler(IncreaseProgress));
			}
			else
			{
				// Adds one step; the ProgressBar caps the value at Maximum.
				progressBar.Increment(1);
			}
		}

		protected void EndProgress()
		{
			if (InvokeRequired)
			{
				// Checks the control's own InvokeRequired, not the progress bar's; both belong to
				// the same UI thread.
				Invoke(new VoidHandler(EndProgress), (object[]) null);
			}
			else
			{
				progressBar.Visible = false;
			}
		}

		protected virtual void UpdateInformationText(string text)
		{
		}

		/// <summary>
		/// Height in pixels of the area between the header and the help link. Used by UpdateHeight.
		/// </summary>
		protected virtual int UpdateClientHeight()
		{
			return 30;
		}

		protected void UpdateHeight()
		{
			try
			{
				Graphics gfx = labelHeader.CreateGraphics();
				SizeF size = gfx.MeasureString(labelHeader.Text, labelHeader.Font, labelHeader.Width);
				// Measures the header text wrapped to the label's width, plus 8 pixels.
				labelHeader.Height = (int) size.Height + 8;
				int clientHeight = UpdateClientHeight();
				// For example, a header at top 8 with height 24 has Bottom 32. Then 32 + 30 client
				// + 4 bottom padding + 15 link gives a height of 81.
				Height = labelHeader.Bottom + clientHeight + panelMiddle.DockPadding.Bottom + linkReadMore.Height;
				PerformLayout();
			}
			catch
			{
				// ignore exceptions.
			}
		}

		protected void NotifyStepStateChange()
		{
			if (StepStateChanged != null)
			{
				// The sender is this step, and the event arguments are null.
				StepStateChanged(this, null);
			}

			// Raised after StepStateChanged, and only when IsFinalStep is true.
			if (IsFinalStep && FinalStepStateChanged != null)
			{
				FinalStepStateChanged(this, null);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		protected void StartVerify()
		{
			try
			{
				VerifyStep();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception exception)
			{
				// Passes no owner window, then marks the step as failed.
				ErrorDialog.DisplayError(null, exception, "An error occured when verifying the '" + HeaderText + "' step.");
				StepState = StepState.Error;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		protected void DisplayHelp()
		{
			string helpFile = AbsoluteReadMoreUrl;
			if (!string.IsNullOrEmpty(helpFile) && File.Exists(helpFile))
			{
				try
				{
					HelpUtilities.ShowHelpFile(helpFile);
				}
				catch (Exception exception)
				{
					ErrorDialog.DisplayError(this, exception, "Could not open the help file.");
				}
			}
			else
			{
				// Shows the absolute path that was checked. The quotes are empty when no file is
				// configured.
				MessageBox.Show(this, string.Format(CultureInfo.InvariantCulture, "Could not find the help file '{0}'.", AbsoluteReadMoreUrl), "Help file not found", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
		}

		private void UpdateInformationText()
		{
			// The virtual overload runs first, then the height is recomputed to fit.
			UpdateInformationText(Information);
			UpdateHeight();
		}

		/// <summary>
		/// Only stores the text in the field for its type. Unknown types are ignored.
		/// </summary>
		private void UpdateLabelText(LabelTextTypes labelType, string text)
		{
			switch (labelType)
			{
				case LabelTextTypes.Verifying:
					verifyingText = text;
					break;
				case LabelTextTypes.Success:
					successText = text;
					break;
				case LabelTextTypes.Error:
					errorText = text;
					break;
				case LabelTextTypes.Working:
					workingText = text;
					break;
				case LabelTextTypes.RequiresAttention:
					requiresAttentionText = text;
					break;
				case LabelTextTypes.Warning:
					warningText = text;
					break;
				default:
					break;
			}
		}

		private void SetupStepBase_Layout(object sender, LayoutEventArgs e)
		{
			UpdateHeight();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void btnAction_Click(object sender, EventArgs e)
		{
			// Refresh and DoEvents paint the Working state before ApplyStepAction blocks the UI
			// thread.
			StepState = StepState.Working;
			Refresh();
			Application.DoEvents();

			try
			{
				ApplyStepAction();
			}
			catch (Exception exception)
			{
				ErrorDialog.DisplayError(this, exception, "An error occured when performing the action '" + HeaderText + "' step.");
				StepState = StepState.Error;
			}
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// Animates only while Working or Verifying. In other states the icon stays as
			// DrawState set it.
			if (StepState == StepState.Working || StepState == StepState.Verifying)
			{
				if (CurrentWorkingIconIndex == 0)
				{
					SetStateImage(WorkingImage2);
					CurrentWorkingIconIndex = 1;
				}
				else
				{
					SetStateImage(WorkingImage);
					CurrentWorkingIconIndex = 0;
				}
			}
		}

		private void DrawState()
		{
			// Verifying and Working always disable the button. Success disables it when
			// DisableActionButtonOnSuccess is true, which is the default set in the constructor.
			// The other states enable it only when dependencies are completed.
			bool enableAction = DependencyStepsCompleted;
			switch (StepState)
			{
				case StepState.Verifying:
					SetStateImage(WorkingImage);
					Information = VerifyingText;
					ActionButtonEnabled = false;
					UpdateStateToolTip(Resources.VerifyingToolTip);
					break;

				case StepState.Success:
					SetStateImage(SuccessImage);
					Information = SuccessText;
					ActionButtonEnabled = !DisableActionButtonOnSuccess;
					UpdateStateToolTip(Resources.SuccessToolTip);
					break;

				case StepState.RequiresAttention:
					if (Optional)
					{
						SetStateImage(RequiresAttentionOptinalImage);
						UpdateStateToolTip(Resources.RequiresAttentionOptionalToolTip);
					}
					else
					{
						SetStateImage(RequiresAttentionImage);
						UpdateStateToolTip(Resources.RequiresAttentionToolTip);
					}
					Information = RequiresAttentionText;
					ActionButtonEnabled = enableAction;
					break;

				case StepState.Working:
					SetStateImage(WorkingImage);
					Information = WorkingText;
					ActionButtonEnabled = false;
					UpdateStateToolTip(Resources.WorkingToolTip);
					break;

				case StepState.Warning:
					SetStateImage(WarningImage);
					Information = WarningText;
					ActionButtonEnabled = enableAction;
					UpdateStateToolTip(Resources.WarningToolTip);
					break;

				case StepState.Error:
					SetStateImage(ErrorImage);
					Information = ErrorText;
					UpdateStateToolTip(Resources.ErrorToolTip);
					ActionButtonEnabled = enableAction;
					break;
			}
		}

		/// <summary>
		/// Marshals the tooltip change to the UI thread if needed, blocking until it is applied.
		/// </summary>
		private void UpdateStateToolTip(string text)
		{
			if (pictureState.InvokeRequired)
			{
				var param = new object[] { text };
				// ReSharper disable RedundantDelegateCreation
				pictureState.Invoke(new UpdateTextDelegate(delegate(string text1) { toolTip1.SetToolTip(pictureState, text1); }), param);
				// ReSharper restore RedundantDelegateCreation
			}
			else
			{
				toolTip1.SetToolTip(pictureState, text);
			}
		}

		private void SetStateImage(Image image)
		{
			if (pictureState.InvokeRequired)
			{
				var param = new object[] { image };
				// ReSharper disable RedundantDelegateCreation
				pictureState.Invoke(new UpdateStateImageDelegate(delegate(Image value) { pictureState.Image = value; }), param);
				// ReSharper restore RedundantDelegateCreation
			}
			else
			{
				pictureState.Image = image;
			}
		}

		private void lnkReadMore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			DisplayHelp();
		}

		private void panel1_Paint(object sender, PaintEventArgs e)
		{
			// Paints a gradient across the one-pixel strip at the bottom of the control.
			Gradient.DrawOnControl(panel1, Color.Goldenrod, Color.FloralWhite, 0, e.Graphics);
		}

		private void panel1_Resize(object sender, EventArgs e)
		{
			// Repaints so the gradient covers the new width.
			panel1.Refresh();
		}

		private void pnlMiddle_SizeChanged(object sender, EventArgs e)
		{
			UpdateHeight();
		}

		/// <summary>
		/// The Properties dictionary serves twice: here it sets public properties by name, and
		/// ReadInput uses its values as bag keys. Names with no matching public property are
		/// skipped. For a bool property, a value that bool.Parse cannot read throws
		/// FormatException. Other property types receive the raw string.
		/// </summary>
		private void FillProperties()
		{
			Tracer.LogEntrance();
			Type type = GetType();
			if (StepInformation != null)
			{
				foreach (KeyValuePair<string, string> item in StepInformation.Properties)
				{
					string name = item.Key;
					string value = item.Value;
					PropertyInfo property = type.GetProperty(name);
					if (property != null)
					{
						if (Tracer.Enabled)
						{
#pragma warning disable 0618
							Tracer.Log("Setting property {0} with value {1}", property.Name, value);
#pragma warning restore 0618
						}
						if (property.PropertyType == typeof(bool))
						{
							property.SetValue(this, bool.Parse(value), null);
						}
						else
						{
							property.SetValue(this, value, null);
						}
					}
				}
			}
			Tracer.LogExit();
		}

		protected delegate void BoolHandler(bool value);

		private delegate void DrawStateDelegate();

		protected delegate void IntHandler(int value);

		/// <summary>
		/// Selects which text field UpdateLabelText writes.
		/// </summary>
		private enum LabelTextTypes
		{
			Verifying,
			Working,
			Success,
			Error,
			Warning,
			RequiresAttention
		}

		private delegate void UpdateInformationTextEventHandler();

		private delegate void UpdateLabelTextDelegate(LabelTextTypes labelType, string value);

		private delegate void UpdateStateImageDelegate(Image image);

		private delegate void UpdateTextDelegate(string text);

		protected delegate void VoidHandler();

		/// <summary>
		/// Raised from NotifyStepStateChange on whichever thread changed the state.
		/// </summary>
		public event EventHandler StepStateChanged;
		public event EventHandler FinalStepStateChanged;
	}
}

#pragma warning restore 1591
