using System.Windows.Forms;

namespace Dalnovik.Gui
{
	/// <summary>
	/// A link of the side menu, which may show an image beside its text (Label.Image); MenuItem sets
	/// its text, link colours and bounds and handles its Click.
	/// </summary>
	public class ImageLink : LinkLabel
	{
	}
}
