/*
 * Supplies a fixed set of named colors for the GUI. Several follow the current Windows system
 * colors, so they change with the user's theme, and two are made by blending a system color with
 * black.
 */
using System.Drawing;

namespace DalnoVik.Gui
{
	public static class KewlColors
	{
		public static Color BackGround
		{
			get { return SystemColors.ActiveCaption; }
		}

		public static Color BackGroundLight
		{
			get { return SystemColors.GradientInactiveCaption; }
		}

		public static Color BackGroundLightest
		{
			get { return Color.White; }
		}

		public static Color BackGroundDark
		{
			// Blends ActiveCaption halfway with black to get a darker shade of the background.
			get { return DalnoVik.Gui.Gradient.MixColors(SystemColors.ActiveCaption, Color.Black, 0.5f); }
		}

		public static Color TextLight
		{
			get { return Color.White; }
		}

		public static Color TextDark
		{
			get { return Color.Black; }
		}

		public static Color TextMedium
		{
			get { return DalnoVik.Gui.Gradient.MixColors(BackGround, Color.Black, 0.75f); }
		}

		public static Color SpecialHighLight
		{
			get { return Color.Orange; }
		}
	}
}
