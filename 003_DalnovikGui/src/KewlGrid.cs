/*
 * A read-only, single-selection DataGridView whose styling is fixed in the constructor: full-row
 * selection, no row headers, no user-added or user-deleted rows, and no columns generated from the
 * data source. GetHelp hit-tests a point. Over a cell or column header it asks DisplayingCellHelp
 * subscribers for text, and it falls back to the control's Tag when they give none. SelectRow
 * marks a row selected by its index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	public class KewlGrid : DataGridView, IHelpEnabledControl
	{
		/// <summary>
		/// Handlers set helpText for the given column and row; for a column header the row index is
		/// -1.
		/// </summary>
		public delegate void DisplayingCellHelpDelegate(int columnIndex, int rowIndex, out string helpText);
		private DisplayingCellHelpDelegate displayingCellHelp;

		public KewlGrid()
		{
			DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
			DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
			DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
			
			this.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			this.AutoGenerateColumns = false;
			this.AllowUserToAddRows = false;
			this.AllowUserToDeleteRows = false;
			this.AllowUserToResizeColumns = true;
			this.AllowUserToResizeRows = true;
			this.BackgroundColor = SystemColors.Window;
			this.BorderStyle = BorderStyle.None;
			this.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
			dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle1.BackColor = SystemColors.GradientInactiveCaption;
			dataGridViewCellStyle1.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
			dataGridViewCellStyle1.ForeColor = SystemColors.WindowText;
			dataGridViewCellStyle1.SelectionBackColor = SystemColors.Highlight;
			dataGridViewCellStyle1.SelectionForeColor = SystemColors.HighlightText;
			dataGridViewCellStyle1.WrapMode = DataGridViewTriState.False;
			this.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
			this.ColumnHeadersHeight = 25;
			this.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle2.BackColor = SystemColors.Window;
			dataGridViewCellStyle2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
			dataGridViewCellStyle2.ForeColor = SystemColors.ControlText;
			dataGridViewCellStyle2.Padding = new Padding(4, 2, 4, 2);
			dataGridViewCellStyle2.SelectionBackColor = SystemColors.Highlight;
			dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
			dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
			this.DefaultCellStyle = dataGridViewCellStyle2;
			this.EnableHeadersVisualStyles = false;
			this.GridColor = SystemColors.ActiveCaption;
			this.Location = new Point(10, 6);
			this.MultiSelect = false;
			this.Name = "grid";
			this.ReadOnly = true;
			dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle3.BackColor = SystemColors.Control;
			dataGridViewCellStyle3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
			dataGridViewCellStyle3.ForeColor = SystemColors.WindowText;
			dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
			dataGridViewCellStyle3.SelectionForeColor = SystemColors.HighlightText;
			dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
			this.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
			this.RowHeadersVisible = false;
			this.ScrollBars = ScrollBars.Vertical;
			this.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			this.ShowCellErrors = false;
			this.ShowEditingIcon = false;
			this.ShowRowErrors = false;
			this.Size = new Size(625, 78);
			this.TabIndex = 2;
		}

		/// <summary>
		/// Scans the rows and selects the first one whose Index matches; an index with no matching
		/// row selects nothing and raises no error.
		/// </summary>
		public void SelectRow(int rowIndex)
		{
			foreach (DataGridViewRow row in this.Rows)
			{
				if (row.Index == rowIndex)
				{
					row.Selected = true;
					break;
				}
			}
		}

		public event DisplayingCellHelpDelegate DisplayingCellHelp
		{
			// Synchronized accessors lock on this instance, so concurrent subscribe and
			// unsubscribe calls do not lose updates to the delegate field.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.displayingCellHelp += value;
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.displayingCellHelp -= value;
			}
		}

		public string GetHelp(Point point)
		{
			var hitTest = this.HitTest(point.X, point.Y);

			string helpText = null;

			// Only cells and column headers query subscribers; empty space, scroll bars and other
			// areas go straight to the Tag fallback.
			if (hitTest.Type == DataGridViewHitTestType.Cell || hitTest.Type == DataGridViewHitTestType.ColumnHeader)
			{
				if (this.displayingCellHelp != null)
				{
					// With several subscribers every handler runs and the last one's helpText is
					// kept.
					this.displayingCellHelp(hitTest.ColumnIndex, hitTest.RowIndex, out helpText);
				}
			}

			// An empty string from a handler also falls back to Tag, and a Tag that is not a
			// string yields null.
			if (string.IsNullOrEmpty(helpText))
			{
				helpText = this.Tag as string;
			}

			return helpText;
		}
	}
}
