/*
 * Edits an int? with a checkbox and a numeric up-down that is visible only while the box is
 * checked. Unchecked reads as null. User edits to either inner control raise ValueChanged with
 * that inner control as sender. Setting Value in code suppresses those inner events and afterwards
 * raises ValueChanged once, with this control as sender.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace Dalnovik.Gui
{
	[DefaultEvent("ValueChanged")]
	public class NullableIntField : UserControl
	{
		/// <summary>
		/// While true, valueChanged still syncs visibility but does not raise ValueChanged.
		/// </summary>
		bool changingStateInternally = false;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;

		public event EventHandler ValueChanged;

		[Browsable(true)]
		[DefaultValue("")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Category("Appearance")]
		public override string Text
		{
			get { return chkNull.Text; }
			set
			{
				chkNull.Text = value;
			}
		}

		[Bindable(true)]
		[Category("Appearance")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int? Value
		{
			get
			{
				// A checked box yields the number; an unchecked box yields null.
				if(chkNull.Checked)
					return (int)numValue.Value;
				return null;
			}
			set
			{
				changingStateInternally = true;
				try
				{
					if (value == null)
					{
						// The up-down keeps its old number, which returns if the box is checked
						// again.
						chkNull.Checked = false;
					}
					else
					{
						chkNull.Checked = true;
						// NumericUpDown throws for values outside Minimum to Maximum. With the
						// designer Minimum of 1, assigning 0 throws, and the finally block still
						// clears the flag.
						numValue.Value = (int)value;
					}
				}
				finally
				{
					changingStateInternally = false;
				}
				// Raised after the flag is cleared, so it reaches subscribers even though the
				// inner events were suppressed.
				valueChanged(this, new EventArgs());
			}
		}

		[Category("Layout")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public int UpDownWidth
		{
			get { return this.numValue.Width; }
			set { this.numValue.Width = value; }
		}

		[Category("Data")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public int Minimum
		{
			get { return (int)numValue.Minimum; }
			set { numValue.Minimum = value; }
		}

		[Category("Data")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Maximum
		{
			get { return (int)numValue.Maximum; }
			set { numValue.Maximum = value; }
		}

		public NullableIntField()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// Syncs the up-down's visibility with the designer's initial check state before any
			// handler is attached.
			numValue.Visible = this.chkNull.Checked;

			this.numValue.ValueChanged += new EventHandler(valueChanged);
			this.chkNull.CheckedChanged += new EventHandler(valueChanged);
		}

		private void valueChanged(object sender, EventArgs e)
		{
			// Visibility is updated even during internal changes so the up-down always matches the
			// checkbox.
			numValue.Visible = chkNull.Checked;
			if (!changingStateInternally)
			{
				if (this.ValueChanged != null)
					this.ValueChanged(sender, e);
			}
		}

		#region Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.chkNull = new System.Windows.Forms.CheckBox();
			this.numValue = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.numValue)).BeginInit();
			this.SuspendLayout();
			// 
			// chkNull
			// 
			this.chkNull.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.chkNull.AutoEllipsis = true;
			this.chkNull.Location = new System.Drawing.Point(0, 1);
			this.chkNull.Name = "chkNull";
			this.chkNull.Size = new System.Drawing.Size(161, 17);
			this.chkNull.TabIndex = 0;
			this.chkNull.Text = "checkBox1";
			this.chkNull.UseVisualStyleBackColor = true;
			// 
			// numValue
			// 
			this.numValue.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.numValue.Location = new System.Drawing.Point(159, 0);
			this.numValue.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numValue.Name = "numValue";
			this.numValue.Size = new System.Drawing.Size(47, 20);
			this.numValue.TabIndex = 1;
			this.numValue.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// NullableIntField
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.numValue);
			this.Controls.Add(this.chkNull);
			this.Name = "NullableIntField";
			this.Size = new System.Drawing.Size(207, 20);
			((System.ComponentModel.ISupportInitialize)(this.numValue)).EndInit();
			this.ResumeLayout(false);

		}

		private CheckBox chkNull;
		private NumericUpDown numValue;
		#endregion
	}
}
