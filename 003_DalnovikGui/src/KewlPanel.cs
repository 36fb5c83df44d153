/*
 * A bordered panel whose header click collapses it to the header alone and expands it back to a
 * remembered height. While expanded, size changes update that height. Collapse shrinks to the
 * header plus paddings, and Expand restores the remembered height. Both raise CollapsStateChanged
 * with the property name "Collapsed". Collapsable only gates collapsing from a header click;
 * calling Collapse directly ignores it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Dalnovik.Gui;

namespace Dalnovik.Gui
{
	[Designer(typeof (PrettyPanelDesigner))]
	public class KewlPanel : UserControl
	{
		/// <summary>
		/// The last height seen while expanded, which Expand restores.
		/// </summary>
		private int fullHeight;
		private bool collapsable = true;
		private PropertyChangedEventHandler propertyChanged;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private IContainer components;

		public event PropertyChangedEventHandler CollapsStateChanged
		{
			add
			{
				propertyChanged += value;
			}
			remove
			{
				propertyChanged -= value;
			}
		}

		public bool Collapsed
		{
			// Collapsed is read from pnlClient.Visible rather than from a separate field.
			get { return (!pnlClient.Visible); }
		}

		public bool Collapsable
		{
			get { return collapsable; }
			set { collapsable = value; }
		}

		[Bindable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[Browsable(true)]
		public override string Text
		{
			get { return header.Text; }
			set { header.Text = value; }
		}

		[Bindable(true)]
		[Browsable(true)]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public Color BorderColor
		{
			get { return (pnlBorder.BackColor); }
			set { pnlBorder.BackColor = value; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Panel ContainerPanel
		{
			get { return pnlClient; }
		}

		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public HeaderPanel HeaderPanel
		{
			get { return header; }
		}

		public KewlPanel()
		{
			InitializeComponent();
			this.BackColor = Color.White;
			BorderColor = KewlColors.BackGround;

			// Captures the designer height before Expand, which would otherwise restore a zero
			// height.
			fullHeight = Height;
			Expand();
		}

		public void Expand()
		{
			pnlClient.Visible = true;
			this.Height = fullHeight;
			header.Image = Resources.Up;
			if (propertyChanged != null)
				propertyChanged(this, new PropertyChangedEventArgs("Collapsed"));
		}

		public void Collapse()
		{
			// Hides the client before changing Height. The resize raises SizeChanged, and
			// KewlPanel_SizeChanged must already see Collapsed so the small height is not stored
			// in fullHeight.
			pnlClient.Visible = false;
			// Sums the header height with border, header and top paddings. A 19-pixel header with
			// zero header padding gives 19 + 1 + 1 + 0 + 0 + 1 = 22.
			this.Height = header.Height + pnlBorder.Padding.Top + pnlBorder.Padding.Bottom + header.Padding.Top + header.Padding.Bottom + this.Padding.Top;
			header.Image = Resources.Down;
			if (propertyChanged != null)
				propertyChanged(this, new PropertyChangedEventArgs("Collapsed"));
		}

		private void PrettyPanel_Enter(object sender, EventArgs e)
		{
			// Entering the panel forwards focus to the client area.
			pnlClient.Focus();
		}

		private void KewlPanel_SizeChanged(object sender, EventArgs e)
		{
			if (!Collapsed)
				fullHeight = Height;
		}

		private void header_Click(object sender, EventArgs e)
		{
			// Expanding is always allowed, but collapsing needs Collapsable.
			if (Collapsed)
				Expand();
			else if (collapsable)
				Collapse();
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
			this.pnlBorder = new System.Windows.Forms.Panel();
			this.pnlClient = new System.Windows.Forms.Panel();
			this.header = new Dalnovik.Gui.HeaderPanel();
			this.pnlBorder.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlBorder
			// 
			this.pnlBorder.BackColor = KewlColors.BackGround;
			this.pnlBorder.Controls.Add(this.pnlClient);
			this.pnlBorder.Controls.Add(this.header);
			this.pnlBorder.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlBorder.Location = new System.Drawing.Point(1, 1);
			this.pnlBorder.Name = "pnlBorder";
			this.pnlBorder.Padding = new System.Windows.Forms.Padding(1);
			this.pnlBorder.Size = new System.Drawing.Size(213, 156);
			this.pnlBorder.TabIndex = 27;
			// 
			// pnlClient
			// 
			this.pnlClient.BackColor = KewlColors.BackGroundLightest;
			this.pnlClient.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlClient.Location = new System.Drawing.Point(1, 20);
			this.pnlClient.Name = "pnlClient";
			this.pnlClient.Size = new System.Drawing.Size(211, 135);
			this.pnlClient.TabIndex = 0;
			// 
			// header
			// 
			this.header.Dock = System.Windows.Forms.DockStyle.Top;
			this.header.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.header.Image = null;
			this.header.ImageAlign = Dalnovik.Gui.ImageAlign.Right;
			this.header.Location = new System.Drawing.Point(1, 1);
			this.header.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.header.Name = "header";
			this.header.Size = new System.Drawing.Size(211, 19);
			this.header.TabIndex = 24;
			this.header.TabStop = false;
			this.header.Click += new System.EventHandler(this.header_Click);
			// 
			// KewlPanel
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.pnlBorder);
			this.Name = "KewlPanel";
			this.Padding = new System.Windows.Forms.Padding(1);
			this.Size = new System.Drawing.Size(215, 158);
			this.Enter += new System.EventHandler(this.PrettyPanel_Enter);
			this.SizeChanged += new System.EventHandler(this.KewlPanel_SizeChanged);
			this.pnlBorder.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private Panel pnlBorder;
		private HeaderPanel header;
		private Panel pnlClient;
	}
}
