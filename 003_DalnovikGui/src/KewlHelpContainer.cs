/*
 * Hosts controls in the first split panel and shows help for whatever control the mouse is over in
 * a collapsible help panel beside it. On load, LoadState restores the help panel's open state from
 * GuiPersistance under a key built from the chain of parent names. UpdateHelpEvents then hooks
 * mouse handlers on the client panel and every control nested in it. Each mouse move resolves text
 * by searching down to the deepest visible child under the pointer, then up through its ancestors.
 * Opening or closing the panel saves the new state, and the Panel1 layout event swaps the open and
 * close icons.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Dalnovik.Gui;

namespace Dalnovik.Gui
{
	/// <summary>
	/// The designer makes ClientPanel a drop target, so child controls placed at design time land
	/// in Panel1.
	/// </summary>
	[Designer(typeof (KewlHelpPanelDesigner))]
	public class KewlHelpContainer : UserControl
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private IContainer components;

		/// <summary>
		/// Gets the Panel that is used for controls in the help panel.
		/// </summary>
		/// <value>The Panel that is used for controls.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public SplitterPanel ClientPanel
		{
			get { return splitContainer.Panel1; }
		}

		/// <summary>
		/// Gets an identitiy that identify this instance of the panel.
		/// </summary>
		private string PanelIdentity
		{
			// Builds the key by prefixing each ancestor's name. A container named "help" on "page"
			// inside "MainForm" gives "MainForm/page/help".
			get
			{
				StringBuilder strBuilder = new StringBuilder();
				strBuilder.Append(Name);
				for (Control parent = Parent; parent != null; parent = parent.Parent)
				{
					strBuilder.Insert(0, "/");
					strBuilder.Insert(0, parent.Name);
				}

				return strBuilder.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the width of the help panel.
		/// </summary>
		/// <value>The width of the help panel.</value>
		public int HelpPanelWidth
		{
			// The width includes the 1-pixel splitter. For the designer size of 328 with
			// SplitterDistance 230, the getter returns 98, and setting 98 puts the splitter back
			// at 230.
			get { return (splitContainer.Width - splitContainer.SplitterDistance); }
			set { splitContainer.SplitterDistance = (splitContainer.Width - value); }
		}

		public string HelpHeader
		{
			get { return lblHelpHeader.Text; }
			set { lblHelpHeader.Text = value; }
		}

		public string OpenHelpToolTip
		{
			get { return toolTip1.GetToolTip(picHelpOpen); }
			set { toolTip1.SetToolTip(picHelpOpen, value); }
		}

		public string CloseHelpToolTip
		{
			get { return toolTip1.GetToolTip(picHelpClose); }
			set { toolTip1.SetToolTip(picHelpClose, value); }
		}

		private string HelpText
		{
			set { lblHelp.Text = value; }
		}

		private bool HelpPanelVisible
		{
			get { return !splitContainer.Panel2Collapsed; }
			set
			{
				splitContainer.Panel2Collapsed = !value;
				// Every set writes 1 or 0, including the one made by LoadState, so the stored
				// value is always rewritten on load.
				GuiPersistance.SaveValue("HelpPanels", PanelIdentity, value ? 1 : 0);
			}
		}

		public KewlHelpContainer()
		{
			InitializeComponent();
			
			// These run after InitializeComponent because toolTip1 and both pictures are created
			// there.
			OpenHelpToolTip = "Open help";
			CloseHelpToolTip = "Close help";
		}

		/// <summary>
		/// Subscribes recursively to the controls present now. Controls added later get no help
		/// until UpdateHelpEvents runs again, and each extra call subscribes the handlers once
		/// more.
		/// </summary>
		private void AddMouseHandlers(Control control)
		{
			control.MouseMove += Control_MouseMove;
			control.MouseLeave += Control_MouseLeave;

			foreach (Control c in control.Controls)
				AddMouseHandlers(c);
		}

		/// <summary>
		/// Point is in control's client coordinates. The search tries the visible child under the
		/// point first (only while checkChild), then the control's own IHelpEnabledControl or
		/// string Tag. It then climbs to ancestors with checkChild false, so the upward walk never
		/// descends again. Empty text counts as none.
		/// </summary>
		private string GetHelpTextFromControl(Control control, Point point, bool checkChild)
		{
			string helpText = null;
			if (checkChild)
			{
				var child = control.GetChildAtPoint(point, GetChildAtPointSkip.Invisible);
				if (child != null)
				{
					// Converts the point through screen coordinates into the child's client space.
					point = child.PointToClient(control.PointToScreen(point));
					helpText = GetHelpTextFromControl(child, point, checkChild);
				}
			}

			if (string.IsNullOrEmpty(helpText))
			{
				var helpEnabled = control as IHelpEnabledControl;
				if (helpEnabled != null)
					helpText = helpEnabled.GetHelp(point);
				else
					helpText = control.Tag as string;
			}

			if (string.IsNullOrEmpty(helpText))
			{
				var parent = control.Parent;
				if (parent != null)
				{
					// Converts the point into the parent's client space before climbing.
					point = parent.PointToClient(control.PointToScreen(point));
					helpText = GetHelpTextFromControl(parent, point, false);
				}
			}

			return helpText;
		}

		private void Control_MouseLeave(object sender, EventArgs e)
		{
			// Leaving a hooked control clears the text. Entering the next one raises MouseMove,
			// which fills it again.
			lblHelp.Text = string.Empty;
		}

		private void Control_MouseMove(object sender, MouseEventArgs e)
		{
			var control = (sender as Control);
			if (control != null)
			{
				var helpText = GetHelpTextFromControl(control, new Point(e.X, e.Y), true);
				if (string.IsNullOrEmpty(helpText) && control.Controls.Count == 0)
				{
					// The assignment sits in the iterator, so the walk reads Tag from the direct
					// parent upward. It stops once a non-empty Tag is found or no parent remains.
					for (var parent = control.Parent; parent != null && string.IsNullOrEmpty(helpText); helpText = parent.Tag as string, parent = parent.Parent)
					{
					}
				}

				HelpText = helpText;
			}
		}

		private void UpdateHelpPanelState()
		{
			if (HelpPanelVisible)
			{
				picHelpClose.Visible = true;
				picHelpOpen.Visible = false;
			}
			else
			{
				picHelpClose.Visible = false;
				picHelpOpen.Visible = true;

				// With the help panel collapsed, Panel1 spans the whole control. An 11-pixel icon
				// in a 328-pixel panel gets Left 315, and BringToFront keeps it above client
				// controls.
				picHelpOpen.Left = splitContainer.Panel1.ClientRectangle.Width - picHelpOpen.Width - 2;
				picHelpOpen.BringToFront();
			}
		}

		private void picHelpOpen_Click(object sender, EventArgs e)
		{
			HelpPanelVisible = true;
		}

		private void picHelpClose_Click(object sender, EventArgs e)
		{
			HelpPanelVisible = false;
		}

		private void KewlHelpContainer_Load(object sender, EventArgs e)
		{
			// Restores the panel state, then hooks handlers on the controls that exist at load
			// time.
			LoadState();
			UpdateHelpEvents();
		}

		public void LoadState()
		{
			// A missing entry defaults to 1, so the help panel starts open.
			HelpPanelVisible = ((int) GuiPersistance.LoadValue("HelpPanels", PanelIdentity, 1) == 1);
		}

		public void UpdateHelpEvents()
		{
			// Only Panel1's subtree is hooked, so hovering the help panel itself leaves the text
			// unchanged.
			AddMouseHandlers(splitContainer.Panel1);
		}

		private void KewlHelpContainer_VisibleChanged(object sender, EventArgs e)
		{

		}

		private void splitContainer_Panel1_Layout(object sender, LayoutEventArgs e)
		{
			// Collapsing or expanding Panel2 resizes Panel1 and raises this event, which is how
			// the icons follow HelpPanelVisible.
			UpdateHelpPanelState();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KewlHelpContainer));
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.picHelpOpen = new System.Windows.Forms.PictureBox();
            this.lblHelp = new System.Windows.Forms.Label();
            this.pnlHelpHeaderOuter = new System.Windows.Forms.Panel();
            this.pnlHelpHeaderInner = new System.Windows.Forms.Panel();
            this.lblHelpHeader = new System.Windows.Forms.Label();
            this.picHelpClose = new System.Windows.Forms.PictureBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picHelpOpen)).BeginInit();
            this.pnlHelpHeaderOuter.SuspendLayout();
            this.pnlHelpHeaderInner.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picHelpClose)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.BackColor = KewlColors.BackGround;
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.BackColor = KewlColors.BackGroundLightest;
            this.splitContainer.Panel1.Controls.Add(this.picHelpOpen);
            this.splitContainer.Panel1.Layout += new System.Windows.Forms.LayoutEventHandler(this.splitContainer_Panel1_Layout);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.BackColor = KewlColors.BackGroundLightest;
            this.splitContainer.Panel2.Controls.Add(this.lblHelp);
            this.splitContainer.Panel2.Controls.Add(this.pnlHelpHeaderOuter);
            this.splitContainer.Size = new System.Drawing.Size(328, 221);
            this.splitContainer.SplitterDistance = 230;
            this.splitContainer.SplitterWidth = 1;
            this.splitContainer.TabIndex = 0;
            // 
            // picHelpOpen
            // 
            this.picHelpOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.picHelpOpen.Image = ((System.Drawing.Image)(resources.GetObject("picHelpOpen.Image")));
            this.picHelpOpen.Location = new System.Drawing.Point(213, 3);
            this.picHelpOpen.Margin = new System.Windows.Forms.Padding(0);
            this.picHelpOpen.Name = "picHelpOpen";
            this.picHelpOpen.Size = new System.Drawing.Size(11, 11);
            this.picHelpOpen.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picHelpOpen.TabIndex = 1;
            this.picHelpOpen.TabStop = false;
            this.picHelpOpen.Visible = false;
            this.picHelpOpen.Click += new System.EventHandler(this.picHelpOpen_Click);
            // 
            // lblHelp
            // 
            this.lblHelp.AutoEllipsis = true;
            this.lblHelp.BackColor = KewlColors.BackGroundLightest;
            this.lblHelp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblHelp.Location = new System.Drawing.Point(0, 21);
            this.lblHelp.ForeColor = KewlColors.TextMedium;
            this.lblHelp.Name = "lblHelp";
            this.lblHelp.Padding = new System.Windows.Forms.Padding(2, 4, 3, 4);
            this.lblHelp.Size = new System.Drawing.Size(97, 200);
            this.lblHelp.TabIndex = 8;
            // 
            // pnlHelpHeaderOuter
            // 
            this.pnlHelpHeaderOuter.BackColor = KewlColors.BackGround;
            this.pnlHelpHeaderOuter.Controls.Add(this.pnlHelpHeaderInner);
            this.pnlHelpHeaderOuter.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHelpHeaderOuter.Location = new System.Drawing.Point(0, 0);
            this.pnlHelpHeaderOuter.Name = "pnlHelpHeaderOuter";
            this.pnlHelpHeaderOuter.Padding = new System.Windows.Forms.Padding(0, 1, 0, 1);
            this.pnlHelpHeaderOuter.Size = new System.Drawing.Size(97, 21);
            this.pnlHelpHeaderOuter.TabIndex = 7;
            // 
            // pnlHelpHeaderInner
            // 
            this.pnlHelpHeaderInner.BackColor = KewlColors.BackGroundLight;
            this.pnlHelpHeaderInner.Controls.Add(this.lblHelpHeader);
            this.pnlHelpHeaderInner.Controls.Add(this.picHelpClose);
            this.pnlHelpHeaderInner.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlHelpHeaderInner.Location = new System.Drawing.Point(0, 1);
            this.pnlHelpHeaderInner.Name = "pnlHelpHeaderInner";
            this.pnlHelpHeaderInner.Size = new System.Drawing.Size(97, 19);
            this.pnlHelpHeaderInner.TabIndex = 0;
            // 
            // lblHelpHeader
            // 
            this.lblHelpHeader.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblHelpHeader.Location = new System.Drawing.Point(0, 0);
            this.lblHelpHeader.Name = "lblHelpHeader";
            this.lblHelpHeader.Padding = new System.Windows.Forms.Padding(2, 3, 3, 3);
            this.lblHelpHeader.Size = new System.Drawing.Size(80, 19);
            this.lblHelpHeader.TabIndex = 1;
            this.lblHelpHeader.Text = "Help";
            // 
            // picHelpClose
            // 
            this.picHelpClose.Dock = System.Windows.Forms.DockStyle.Right;
            this.picHelpClose.Image = ((System.Drawing.Image)(resources.GetObject("picHelpClose.Image")));
            this.picHelpClose.Location = new System.Drawing.Point(80, 0);
            this.picHelpClose.Name = "picHelpClose";
            this.picHelpClose.Padding = new System.Windows.Forms.Padding(4, 2, 2, 4);
            this.picHelpClose.Size = new System.Drawing.Size(17, 19);
            this.picHelpClose.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picHelpClose.TabIndex = 0;
            this.picHelpClose.TabStop = false;
            this.picHelpClose.Click += new System.EventHandler(this.picHelpClose_Click);
            // 
            // KewlHelpContainer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = KewlColors.BackGroundLightest;
            this.Controls.Add(this.splitContainer);
            this.Name = "KewlHelpContainer";
            this.Size = new System.Drawing.Size(328, 221);
            this.VisibleChanged += new System.EventHandler(this.KewlHelpContainer_VisibleChanged);
            this.Load += new System.EventHandler(this.KewlHelpContainer_Load);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel1.PerformLayout();
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picHelpOpen)).EndInit();
            this.pnlHelpHeaderOuter.ResumeLayout(false);
            this.pnlHelpHeaderInner.ResumeLayout(false);
            this.pnlHelpHeaderInner.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picHelpClose)).EndInit();
            this.ResumeLayout(false);

		}

		#endregion

		/// <summary>
		/// FixedPanel is Panel2, so resizing the container keeps the help panel's width and resizes
		/// Panel1 instead.
		/// </summary>
		private SplitContainer splitContainer;
		private Label lblHelp;
		private Panel pnlHelpHeaderOuter;
		private Panel pnlHelpHeaderInner;
		private Label lblHelpHeader;
		private PictureBox picHelpClose;
		private PictureBox picHelpOpen;
		private ToolTip toolTip1;
	}
}
