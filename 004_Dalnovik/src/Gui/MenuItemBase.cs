/*
 * Base for menu entries: RenderOnControl adds controls at a vertical offset and returns the height
 * they took.
 */
using System.Windows.Forms;

namespace Dalnovik.Gui
{
    public abstract class MenuItemBase
    {
        private bool enabled = true;
        public abstract int RenderOnControl(Control c, int top);

        public MenuBox Owner { get; set; }

        public virtual bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
    }

}
