/*
 * Draws a one-pixel horizontal line as a menu separator and takes one item height of space.
 */
using System.Windows.Forms;

namespace Dalnovik.Gui
{
    public class MenuSplitter: MenuItemBase
    {
        public override int RenderOnControl(Control c, int top)
        {
            Panel p = new Panel();
            // Centers the line in its slot: with ItemHeight 20 and top 40 it sits at 50.
            p.Top = top + MenuManager.ItemHeight / 2;
            p.Left = MenuManager.ItemMargin;
            p.Width = c.Width - 2 * MenuManager.ItemMargin;
            p.Height = 1;
            p.BackColor = ThemeManager.CurrentTheme.CaltafenGray;
            p.Anchor = AnchorStyles.Left | AnchorStyles.Top|AnchorStyles.Right;
            c.Controls.Add(p);

            return MenuManager.ItemHeight;
        }
    }
}
