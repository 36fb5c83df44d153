/*
 * A tree node that carries its own Image for KewlTreeView to paint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	public class KewlTreeNode : TreeNode
	{
		public Image Image { get; set; }

		public KewlTreeNode(string text, Image image)
			: base(text)
		{
			Image = image;
			ImageIndex = -1;
		}
	}
}
