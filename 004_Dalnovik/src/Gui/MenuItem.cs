/*
 * A menu entry that renders itself as a MenuItemImageLink on a given control at a vertical offset
 * and returns its height, so a caller can stack items one under another. The enabled state is kept
 * in a field before rendering and copied onto the link when it is created. Select and Deselect
 * change the link's background color using the current theme.
 */
using System;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
    public class MenuItem : MenuItemBase
   
    {
        private readonly IHelpProvider helpProvider;
        private readonly string helpText;
        private readonly bool hideSelection;
        private readonly EventHandler menuItemClicked;
        private readonly string name;
        private readonly string text;
        private MenuItemImageLink itm;
        private bool enabled = true;

        /// <summary>
        /// Chains to the full constructor with hideSelection set to false.
        /// </summary>
        public MenuItem(string name, string text, EventHandler menuItemClicked, IHelpProvider helpProvider, string helpText)
            : this(name, text, menuItemClicked, helpProvider, helpText, false)
        {
        }

        public MenuItem(string name, string text, EventHandler menuItemClicked, IHelpProvider helpProvider, string helpText, bool hideSelection)
        {
            this.name = name;
            this.text = text;
            this.menuItemClicked = menuItemClicked;
            this.helpText = helpText;
            this.helpProvider = helpProvider;
            this.hideSelection = hideSelection;
        }

        public string Name { get { return name; } }

        public bool HideSelection { get { return hideSelection; } }

        /// <summary>
        /// Reads the rendered link, so RenderOnControl must run before reading; until then itm is
        /// null. A written value is kept and applied to each link that is rendered.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                return itm.Enabled;
                
            }
            set
            {
                enabled = value;
                if (itm != null)
                    itm.Enabled = value;
                
            }
        }



        public int Top { get; set; }

        /// <summary>
        /// Makes this item appear selected
        /// </summary>
        public void Select()
        {
            itm.BackColor = ThemeManager.CurrentTheme.Gray;
            
        }

        /// <summary>
        /// Makes this item appear deselected
        /// </summary>
        public void Deselect()
        {
            // Guarded so that a call before the first render, or while no theme exists, does
            // nothing.
            if (ThemeManager.CurrentTheme != null && itm != null)
                itm.BackColor = ThemeManager.CurrentTheme.LightGray;
        }

        public override int RenderOnControl(Control c, int top)
        {
            

            // Each call creates a fresh link and replaces itm, so Enabled, Select and Deselect
            // afterwards act only on the most recent link.
            itm = new MenuItemImageLink();
            itm.Text = text;
            itm.Enabled = enabled;
            itm.Top = top;
            itm.Left = MenuManager.ItemExtraMargin;
            itm.Height = MenuManager.ItemHeight;
            // The link fills the control's width to the right of the left margin, and the right
            // anchor keeps it stretched when the control is resized.
            itm.Width = c.Width - itm.Left;
            itm.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            itm.LinkColor = ThemeManager.CurrentTheme.CaltafenGray;
            itm.ActiveLinkColor = ThemeManager.CurrentTheme.CaltafenGray;

            itm.Click += menuItemClicked;
            // Back reference so a click handler that receives the link as sender can reach this
            // MenuItem.
            itm.MenuItem = this;

            Top = itm.Top;
            if (helpProvider != null)
                helpProvider.SetHelpText(itm, helpText);

            c.Controls.Add(itm);
            // The returned height tells the caller how far to move down before rendering the next
            // item.
            return itm.Height;
        }
    }
}
