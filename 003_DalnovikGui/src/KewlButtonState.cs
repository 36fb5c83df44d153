/*
 * Assembly-internal button visual states: Normal, Hovered and Depressed.
 */
namespace Dalnovik.Gui
{
	internal enum KewlButtonState
	{
		Normal = 0,
		Hovered = 1,
		Depressed = 2
	}
}
