/*
 * A clickable UserControl that draws itself. The mouse and key handlers only set the highlighted,
 * mouseDown and activationButtonDown flags and call Invalidate. OnPaint reads those flags, along
 * with Focused and Enabled, to choose the background, the border and the color matrix for the
 * image. Return or Space works as a click: key down shows the pressed look and a matching key up
 * raises OnClick. With AutoSize on, OnPaint recomputes the size from the measured text, the image
 * and the padding.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;

namespace Dalnovik.Gui
{
	[DefaultEvent("Click")]
	public class KewlButton : UserControl
	{
		/// <summary>
		/// Each output R, G and B is half the sum of the input R, G and B, so a pixel (100, 100,
		/// 100) becomes (150, 150, 150). Alpha is unchanged.
		/// </summary>
		private readonly ColorMatrix matrixGrayScale;
		private readonly ColorMatrix matrixBrightness;
		private readonly Pen focusPen = new Pen(KewlColors.TextDark);
		private readonly Pen highlightPen = new Pen(KewlColors.BackGround);
		private const int imageMargin = 8;
		private bool mouseDown;
		private bool activationButtonDown;
		private bool highlighted;
		private string text;
		private bool autoSize;
		private Bitmap image;

		private IContainer components = null;

		public KewlButton()
		{
			InitializeComponent();

			this.BackColor = KewlColors.BackGroundLightest;
			this.DoubleBuffered = true;
			this.focusPen.DashStyle = DashStyle.Dot;
			this.Cursor = Cursors.Hand;

			// Grayscale matrix for disabled button image
			this.matrixGrayScale = new ColorMatrix(new[] {
				new[] { 0.5f, 0.5f, 0.5f, 0, 0 },
				new[] { 0.5f, 0.5f, 0.5f, 0, 0 },
				new[] { 0.5f, 0.5f, 0.5f, 0, 0 },
				new[] { 0, 0, 0, 1.0f, 0 },
				new[] { 0, 0, 0, 0, 1.0f }
			});

			// Brightness matrix for highhlited / clicked button image
			var contrast = 1.1f;
			// Worked values: t = (1 - 1.1) / 2 = -0.05 and d = max(-0.05 + 0.1, 0.01) = 0.05. Each
			// color channel is scaled by 1.1 and offset by 0.05, and alpha is also scaled by 1.1.
			var br = 0.1f;
			var t = (1.0f - contrast) / 2.0f;
			var d = Math.Max((t + br), 0.01f);
			this.matrixBrightness = new ColorMatrix(new[] {
				new[] { contrast, 0, 0, 0, 0 },
				new[] { 0, contrast, 0, 0, 0 },
				new[] { 0, 0, contrast, 0, 0 },
				new[] { 0, 0, 0, contrast, 0 },
				new float[] { d, d, d, 0, 1 }
			});
		}

		[DefaultValue("")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Category("Appearance")]
		[Browsable(true)]
		public override string Text
		{
			get
			{
				return this.text;
			}
			set
			{
				this.text = value;
				this.Invalidate();
			}
		}

		public Bitmap Image
		{
			get
			{
				return this.image;
			}
			set
			{
				this.image = value;
				this.Invalidate();
			}
		}

		public override bool AutoSize
		{
			get
			{
				return this.autoSize;
			}
			set
			{
				// The size is not changed here; OnPaint applies it on the repaint that Invalidate
				// triggers.
				this.autoSize = value;
				this.Invalidate();
			}
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			this.highlighted = true;
			this.Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			this.highlighted = false;
			this.Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			this.mouseDown = true;
			this.Invalidate();
		}

		protected override void OnClick(EventArgs e)
		{
			// The pressed look is reset and a repaint queued before Click handlers run; OnKeyUp
			// also raises clicks through this method.
			this.mouseDown = false;
			this.Invalidate();
			base.OnClick(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			this.mouseDown = false;
			this.Invalidate();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			this.Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			this.Invalidate();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
			{
				this.activationButtonDown = true;
				this.Invalidate();
			}
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);

			// A click needs both a Return or Space key down and a Return or Space key up.
			// Releasing any other key while the flag is set clears the pressed look without
			// clicking.
			if (this.activationButtonDown)
			{
				this.activationButtonDown = false;
				this.Invalidate();

				if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
				{
					OnClick(e);
				}
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			var textSize = SizeF.Empty;
			if (!string.IsNullOrEmpty(this.Text))
			{
				textSize = e.Graphics.MeasureString(this.Text, this.Font);
			}

			if (this.AutoSize)
			{
				var imgHeight = this.Image == null ? 0 : this.Image.Height;
				var imgWidth = this.Image == null ? 0 : this.Image.Width;
				
				// Height fits the taller of text and image. Width adds imageMargin even without an
				// image: padding 8 + 8, text 60 and image 16 give 8 + 8 + 60 + 16 + 8 = 100.
				this.Height = this.Padding.Top + this.Padding.Bottom + Math.Max((int)Math.Round(textSize.Height), imgHeight);
				this.Width = this.Padding.Left + this.Padding.Right + (int)Math.Round(textSize.Width) + imgWidth + imageMargin;
			}

			// The rectangle is shrunk by the pen width because DrawRectangle draws one pixel past
			// the right and bottom edges. This keeps the outline inside the client area.
			var adjustedRect = new Rectangle(this.ClientRectangle.X, this.ClientRectangle.Y, this.ClientRectangle.Width - (int)Math.Round(this.highlightPen.Width), this.ClientRectangle.Height - (int)Math.Round(this.highlightPen.Width));
			// Pressed wins over hover and hover over focus; the dotted focus border appears only
			// when neither applies.
			if (this.mouseDown || this.activationButtonDown)
			{
				var brush = new LinearGradientBrush(adjustedRect, this.BackColor, KewlColors.SpecialHighLight, LinearGradientMode.ForwardDiagonal);
				e.Graphics.FillRectangle(brush, adjustedRect);
				e.Graphics.DrawRectangle(this.highlightPen, adjustedRect);
			}
			else if (this.highlighted)
			{
				var brush = new LinearGradientBrush(adjustedRect, SystemColors.Window, KewlColors.BackGroundLight, LinearGradientMode.ForwardDiagonal);
				e.Graphics.FillRectangle(brush, adjustedRect);
				e.Graphics.DrawRectangle(this.highlightPen, adjustedRect);
			}
			else if (this.Focused)
			{
				e.Graphics.DrawRectangle(this.focusPen, adjustedRect);
			}

			var x = this.DisplayRectangle.X;
			if (this.image != null)
			{
				var y = this.DisplayRectangle.Y;
				// Centers the image vertically, clamped so a taller image starts at the top; a
				// height of 29 and a 16-pixel image give 6.5, which rounds to 6.
				y = y + Math.Max((int)Math.Round(((this.DisplayRectangle.Height - this.image.Height) / 2.0f)), 0);

				var imageRect = new Rectangle(this.DisplayRectangle.X, y, this.image.Width, this.image.Height);
				if (this.Enabled)
				{
					// Enabled images are brightened while hovered or pressed, and disabled images
					// go through the grayscale matrix.
					if (this.highlighted || this.mouseDown || this.activationButtonDown)
					{
						var imageAttributes = new ImageAttributes();
						imageAttributes.SetColorMatrix(this.matrixBrightness);
						e.Graphics.DrawImage(this.image, imageRect, 0, 0, imageRect.Width, imageRect.Height, GraphicsUnit.Pixel, imageAttributes);
					}
					else
					{
						e.Graphics.DrawImage(this.image, this.DisplayRectangle.X, y, this.image.Width, this.image.Height);
					}
				}
				else
				{
					var imageAttributes = new ImageAttributes();
					imageAttributes.SetColorMatrix(this.matrixGrayScale);
					e.Graphics.DrawImage(this.image, imageRect, 0, 0, imageRect.Width, imageRect.Height, GraphicsUnit.Pixel, imageAttributes);
				}

				// Text starts after the image plus the 8-pixel gap.
				x = x + this.image.Width + imageMargin;
			}

			// Text is drawn only when it was measured, so null or empty Text draws nothing.
			if (textSize != SizeF.Empty)
			{
				var y = this.DisplayRectangle.Y;
				y = y + Math.Max((int)Math.Round(((this.DisplayRectangle.Height - textSize.Height) / 2.0f)), 0);

				var textColor = this.ForeColor;
				if (!this.Enabled)
				{
					textColor = Gradient.MixColors(textColor, this.BackColor, 0.35f);
				}
				e.Graphics.DrawString(this.Text, this.Font, new SolidBrush(textColor), x, y);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
				this.components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// KewlButton
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.Name = "KewlButton";
			this.Padding = new System.Windows.Forms.Padding(8);
			this.Size = new System.Drawing.Size(217, 45);
			this.ResumeLayout(false);
		}
	}
}
