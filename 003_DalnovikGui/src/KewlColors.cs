/*
 * Maps the color names used by these controls to system or fixed colors. Each property is
 * evaluated on every read, so the SystemColors-based values follow theme changes, and the darker
 * shades come from Gradient.MixColors.
 */
using System.Drawing;

namespace Dalnovik.Gui
{
	public static class KewlColors
	{
		public static Color BackGround { get { return SystemColors.ActiveCaption; } }
		public static Color BackGroundLight { get { return SystemColors.GradientInactiveCaption; } }
		public static Color BackGroundLightest { get { return Color.White; } }
		public static Color BackGroundDark { get { return Gradient.MixColors(SystemColors.ActiveCaption, Color.Black, 0.5f); } }

		public static Color TextLight { get { return Color.White; } }
		public static Color TextDark { get { return Color.Black; } }
		public static Color TextMedium { get { return Gradient.MixColors(BackGround, Color.Black, 0.75f); } }

		public static Color SpecialHighLight { get { return Color.Orange; } }
	}
}
