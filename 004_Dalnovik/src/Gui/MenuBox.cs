/*
 * A collapsible group of menu items, drawn as a bordered panel with a clickable header.
 * MenuManager holds several groups and rebuilds them all through RenderOnControl whenever one
 * expands or collapses. The expanded state is read through GuiPersistance when the group is built
 * and written back on each change. Items are created by the Add methods, which set this group as
 * their owner and give them the click handler supplied by the manager. The selection is kept both
 * as an item and as a name, because each render creates a new selection box and the name lets
 * Expand restore the highlight.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Dalnovik.Diagnostics;

namespace Dalnovik.Gui
{
	public class MenuBox
	{
		private readonly EventHandler menuItemClicked;
		private readonly ArrayList menuItems;

		private readonly MenuManager menuManager;
		private readonly string text;

		private bool enabled = true;
		private bool expanded;
		private PictureBox pnlExpandButton;
		private MenuItem selectedItem;
		private string selectedItemName;
		private Panel selectionBox;

		public MenuBox(string text, EventHandler menuItemClicked, MenuManager menuManager, bool expandedDefault)
		{
			this.menuManager = menuManager;
			this.text = text;
			menuItems = new ArrayList();
			this.menuItemClicked = menuItemClicked;

			// The state is stored as 1 or 0. Any value other than 1 collapses the group.
			int expValue = expandedDefault ? 1 : 0;
			try
			{
				// A stored value that is not an int fails the cast, is logged, and leaves the
				// default in place.
				expValue = (int) GuiPersistance.LoadValue("Menues", RegistryKeyName, expValue);
			}
			catch
			{
                if (Tracer.Enabled)
                    Tracer.Log("Could not read menu settings from registry.");
			}
			// expanded starts false, so Collapse here saves nothing and does not refresh. Expand
			// saves 1 and calls menuManager.Refresh, but AddMenuBox adds this group to the
			// manager's list only after the constructor returns, so that refresh draws the other
			// groups only.
			if (expValue == 1)
				Expand();
			else
				Collapse();
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				foreach (MenuItemBase item in menuItems)
					item.Enabled = value;
			}
		}

		private string RegistryKeyName
		{
			// Combines the manager name and header text. Two groups with the same text in one
			// manager share one stored state.
			get { return menuManager.Name + "_" + text + "_MenuExpanded"; }
		}

		public ArrayList MenuItems
		{
			get { return menuItems; }
		}

		public MenuItem SelectedItem
		{
			get { return selectedItem; }
			set
			{
				// The order matters. SelectItem hides the box only while selectedItem still holds
				// the old item, so the field is assigned last. Assigning null after a selection
				// therefore hides the highlight.
				UnselectItem(selectedItem);
				SelectItem(value);
				selectedItem = value;
			}
		}

		public MenuItem AddMenuItem(string name, string itemText, string helpText)
		{
			return AddMenuItem(name, itemText, helpText, false);
		}

		public MenuItem AddMenuItem(string name, string itemText, string helpText, bool hideSelection)
		{
			var menuItem = new MenuItem(name, itemText, menuItemClicked, menuManager.HelpProvider, helpText, hideSelection);
			menuItem.Owner = this;
			menuItems.Add(menuItem);
			return menuItem;
		}

		public MenuSplitter AddMenuSplitter()
		{
			var menuSplitter = new MenuSplitter();
			menuSplitter.Owner = this;
			menuItems.Add(menuSplitter);
			return menuSplitter;
		}

		public void Expand()
		{
			if (!expanded)
			{
				expanded = true;
				if (pnlExpandButton != null)
					pnlExpandButton.Refresh();
				try
				{
					GuiPersistance.SaveValue("Menues", RegistryKeyName, 1);
				}
				catch
				{
                    if (Tracer.Enabled)
                        Tracer.Log("Could not write menu settings to registry");
				}
				menuManager.Refresh();
				// Refresh has just created a new selectionBox, so the item is found again by its
				// saved name. If no item matches, null is passed and the name is reset to "".
				SelectItem(GetSelectedItemByName(selectedItemName));
			}
		}

		public void Collapse()
		{
			if (expanded)
			{
				expanded = false;
				if (pnlExpandButton != null)
					pnlExpandButton.Refresh();
				try
				{
					GuiPersistance.SaveValue("Menues", RegistryKeyName, 0);
				}
				catch
				{
                    if (Tracer.Enabled)
                        Tracer.Log("Could not write menu settings to registry.");
				}
				menuManager.Refresh();
			}
		}

		private MenuItem GetSelectedItemByName(string name)
		{
			foreach (MenuItemBase mi in menuItems)
			{
				if (mi is MenuItem)
				{
					var itm = (MenuItem) mi;
					if (itm.Name == name)
						return itm;
				}
			}
			return null;
		}

		private static void UnselectItem(MenuItem itm)
		{
			if (itm != null)
				itm.Deselect();
		}

		private void SelectItem(MenuItem itm)
		{
			// The name is recorded even before the first render, when selectionBox is null, so a
			// later Expand can restore the highlight.
			selectedItemName = (itm != null) ? itm.Name : "";
			if (selectionBox != null)
			{
				if (itm == null)
				{
					if (selectedItem != null)
						selectionBox.Visible = false;
				}
				else
				{
					// Sets the highlight 4 pixels above the item. Its height, ItemHeight + 5, is
					// set in RenderOnControl.
					selectionBox.Top = itm.Top - 4;
					selectionBox.Visible = true;
					itm.Select();
				}
			}
		}

		public int RenderOnControl(Control c, int top)
		{
			var headerFont = new Font(c.Font.FontFamily, MenuManager.HeaderFontSize);

			//Border
			var f = new Panel();
			f.Width = c.Width - 2*MenuManager.OuterMargin;
			f.Left = MenuManager.OuterMargin;
			f.Top = top;
			f.BackColor = ThemeManager.CurrentTheme.CaltafenGray;
			f.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			f.DockPadding.All = 1;
			// The collapsed height is the header plus one pixel of padding above and below, for
			// example 25 + 2 = 27.
			f.Height = MenuManager.HeaderHeight + 2;
			if (expanded)
			{
				var bodyPanel = new Panel();
				bodyPanel.Dock = DockStyle.Fill;
				bodyPanel.BackColor = ThemeManager.CurrentTheme.LightGray;
				f.Controls.Add(bodyPanel);

				//Body
				int innerTop = MenuManager.ItemExtraMargin;
				foreach (MenuItemBase itm in menuItems)
				{
					innerTop += itm.RenderOnControl(bodyPanel, innerTop);
					innerTop += MenuManager.ItemMargin;
				}
				// The last ItemMargin is removed and a bottom ItemExtraMargin is added. With two
				// items of height 16: innerTop = 14+16+8+16+8 = 62, so the height is 27 + 62 - 8 +
				// 14 = 95.
				f.Height = f.Height + innerTop - MenuManager.ItemMargin + MenuManager.ItemExtraMargin;

				//The Selection Box as a Child of the Body
				selectionBox = new Panel();
				selectionBox.Width = bodyPanel.Width - 8;
				selectionBox.Left = 4;
				selectionBox.Height = MenuManager.ItemHeight + 5;
				selectionBox.BackColor = ThemeManager.CurrentTheme.Gray;
				selectionBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
				selectionBox.Visible = false;
				bodyPanel.Controls.Add(selectionBox);
			}

			{
				//Header-top border
				var hdrTopBorder = new Panel();
				hdrTopBorder.Height = 1;
				hdrTopBorder.Dock = DockStyle.Top;
				hdrTopBorder.BackColor = ThemeManager.CurrentTheme.CaltafenGray;
				// WinForms lays out docked controls from the last added back to the first. The
				// header and top border are added after the fill-docked body, so they take the top
				// strip first and the body fills the rest.
				f.Controls.Add(hdrTopBorder);
				{
					//Header
					var hdrPanel = new Panel();
					hdrPanel.Height = MenuManager.HeaderHeight;
					hdrPanel.Dock = DockStyle.Top;
					hdrPanel.BackColor = ThemeManager.CurrentTheme.CaltafenGray;
					hdrPanel.DockPadding.All = 2;
					f.Controls.Add(hdrPanel);
					{
						//Header-Text
						var label = new Label();
						label.Dock = DockStyle.Fill;
						label.Text = text;
						label.ForeColor = ThemeManager.CurrentTheme.CaltafenGreen;
						label.Font = headerFont;
						hdrPanel.Controls.Add(label);

						//Header-Button
						pnlExpandButton = new PictureBox();
						pnlExpandButton.Width = MenuManager.HeaderHeight - 4;
						pnlExpandButton.BackColor = ThemeManager.CurrentTheme.CaltafenGray;
						pnlExpandButton.Dock = DockStyle.Left;
						pnlExpandButton.SizeMode = PictureBoxSizeMode.CenterImage;
						pnlExpandButton.Image = menuManager.DownImage;
						pnlExpandButton.Image = expanded ? menuManager.UpImage : menuManager.DownImage;

						// The button, the label and the header background all toggle the group.
						var clickTarget = new EventHandler(ExpandClick);
						pnlExpandButton.Click += clickTarget;
						label.Click += clickTarget;
						hdrPanel.Click += clickTarget;
						hdrPanel.Controls.Add(pnlExpandButton);

						//MenuBox is done
						c.Controls.Add(f);
						return f.Height;
					}
				}
			}
		}

		private void ExpandClick(object sender, EventArgs e)
		{
			if (expanded)
				Collapse();
			else
				Expand();
		}
	}
}
