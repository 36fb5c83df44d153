using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	/// <summary>
	/// The header bar of KewlPanel: its text on a gradient bar, with the image at the left or right
	/// end. A click anywhere on the bar raises Click, which KewlPanel turns into collapse and expand.
	/// </summary>
	public class HeaderPanel : UserControl
	{
		private const int margin = 3;
		private Bitmap image;
		private ImageAlign imageAlign;

		public HeaderPanel()
		{
			this.DoubleBuffered = true;
			this.ForeColor = KewlColors.TextDark;
			this.Cursor = Cursors.Hand;
		}

		[Bindable(true)]
		[Browsable(true)]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public override string Text
		{
			get { return base.Text; }
			set
			{
				base.Text = value;
				this.Invalidate();
			}
		}

		public Bitmap Image
		{
			get { return this.image; }
			set
			{
				this.image = value;
				this.Invalidate();
			}
		}

		public ImageAlign ImageAlign
		{
			get { return this.imageAlign; }
			set
			{
				this.imageAlign = value;
				this.Invalidate();
			}
		}

		/// <summary>
		/// The image is centred vertically at its end of the bar, inside Padding and a 3-pixel margin;
		/// the text takes the rest and ends in an ellipsis when it does not fit.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Gradient.DrawOnControl(this, KewlColors.BackGroundLightest, KewlColors.BackGroundLight, 90, e.Graphics);

			var area = Rectangle.Inflate(this.DisplayRectangle, -margin, 0);
			if (this.image != null)
			{
				var y = area.Y + (area.Height - this.image.Height) / 2;
				if (this.imageAlign == ImageAlign.Left)
				{
					e.Graphics.DrawImage(this.image, area.X, y, this.image.Width, this.image.Height);
					area.X += this.image.Width + margin;
				}
				else
				{
					e.Graphics.DrawImage(this.image, area.Right - this.image.Width, y, this.image.Width, this.image.Height);
				}
				area.Width -= this.image.Width + margin;
			}

			TextRenderer.DrawText(e.Graphics, this.Text, this.Font, area, this.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		}
	}
}
