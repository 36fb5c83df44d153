/*
 * Which side of its owner an image is placed on.
 */
namespace Dalnovik.Gui
{
	public enum ImageAlign
	{
		Left = 0,
		Right = 1
	}
}
