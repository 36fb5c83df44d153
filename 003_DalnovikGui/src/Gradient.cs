using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	/// <summary>
	/// Colour blending for the Kewl controls and gradient backgrounds for panels that paint their own.
	/// </summary>
	public static class Gradient
	{
		/// <summary>
		/// Mixes two colours channel by channel; factor is the weight of the second colour, so 0 gives
		/// the first, 1 the second and 0.5 the colour halfway between.
		/// </summary>
		public static Color MixColors(Color first, Color second, float factor)
		{
			return Color.FromArgb(Mix(first.A, second.A, factor), Mix(first.R, second.R, factor), Mix(first.G, second.G, factor), Mix(first.B, second.B, factor));
		}

		private static int Mix(int first, int second, float factor)
		{
			return (int)Math.Round(first + (second - first) * factor);
		}

		/// <summary>
		/// Fills the client area of the control with a linear gradient from the first to the second
		/// colour. The angle is in degrees clockwise from the x axis: 0 runs left to right, 90 top
		/// to bottom.
		/// </summary>
		public static void DrawOnControl(Control control, Color first, Color second, float angle, Graphics graphics)
		{
			using (var brush = new LinearGradientBrush(control.ClientRectangle, first, second, angle))
			{
				graphics.FillRectangle(brush, control.ClientRectangle);
			}
		}
	}
}
