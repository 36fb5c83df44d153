/*
 * Lets each node draw by default and also paints a KewlTreeNode's Image, repainting everything
 * after expand or collapse.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	public class KewlTreeView : TreeView
	{
		public KewlTreeView()
		{
			this.DrawMode = TreeViewDrawMode.OwnerDrawAll;
			this.ImageList = new ImageList();
		}

		protected override void OnDrawNode(DrawTreeNodeEventArgs e)
		{
			e.DrawDefault = true;

			var treeNode = e.Node as KewlTreeNode;
			if (treeNode != null)
			{
				// The indent is 23 plus 19 per level. A level-2 node at bounds X 0 draws at 61.
				int x = e.Bounds.X + 23 + 19 * treeNode.Level;
				e.Graphics.DrawImage(treeNode.Image, new Rectangle(x, e.Bounds.Y, 16, 16));
			}
		}

		protected override void OnAfterCollapse(TreeViewEventArgs e)
		{
			base.OnAfterCollapse(e);
			Invalidate();
		}

		protected override void OnAfterExpand(TreeViewEventArgs e)
		{
			base.OnAfterExpand(e);
			Invalidate();
		}
	}
}
