/*
 * Holds a list of MenuBox groups inside a parent control. Refresh rebuilds them all into one
 * fill-docked panel, stacked top to bottom with OuterMargin gaps. The private MenuItemClicked
 * handler is passed to each group, so item clicks come back here, update the selection across all
 * groups, and then reach the caller's delegate with the item name. Nothing renders until
 * ThemeManager.CurrentTheme is set.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
	public class MenuManager
	{
		/// <summary>
		/// LockWindowUpdate stops the given window from redrawing, and IntPtr.Zero unlocks it.
		/// Refresh uses it so the cleared and refilled panel does not flicker.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "LockWindowUpdate", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int LockWindow(IntPtr Handle);

		private readonly Bitmap downImage;
		private readonly IHelpProvider helpProvider;

		private readonly EventHandler innerEventHandler;
		private readonly MenuItemClicked itemClickedEventHandler;
		private readonly ArrayList menuBoxes;
		private readonly string name;
		private readonly Control parentControl;
		private readonly Bitmap upImage;

		private bool enabled = true;
		private Panel panel;

		/// <summary>
		/// These are static, so every manager shares them. MenuBox reads them for its layout.
		/// </summary>
		public static float HeaderFontSize = 11.25f;
		public static int HeaderHeight = 25;
		public static int ItemExtraMargin = 14;
		public static int ItemHeight = 16;
		public static int ItemMargin = 8;
		public static int OuterMargin = 19;

		public MenuManager(string name, Control parentControl, MenuItemClicked itemClicked, IHelpProvider helpProvider)
		{
			menuBoxes = new ArrayList();
			itemClickedEventHandler = itemClicked;
			innerEventHandler = MenuItemClicked;
			this.parentControl = parentControl;
			this.name = name;
			this.helpProvider = helpProvider;
			// Loads images embedded relative to this type's namespace. A missing resource throws
			// here.
			upImage = new Bitmap(GetType(), "Icons.Up.gif");
			downImage = new Bitmap(GetType(), "Icons.Down.gif");
		}

		public IHelpProvider HelpProvider
		{
			get { return helpProvider; }
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				foreach (MenuBox menuBox in menuBoxes)
				{
					menuBox.Enabled = value;
				}
			}
		}

		public Bitmap UpImage
		{
			get { return upImage; }
		}

		public Bitmap DownImage
		{
			get { return downImage; }
		}

		public string Name
		{
			get { return name; }
		}

		public Theme Theme
		{
			// The value passed in is ignored, and setting it only redraws.
			set { Refresh(); }
		}

		private void MenuItemClicked(object sender, EventArgs e)
		{
			// The sender must be a MenuItemImageLink, or the cast throws.
			MenuItemImageLink mi = (MenuItemImageLink) sender;
			MenuItem itm = mi.MenuItem;
			SelectItem(itm);
			itemClickedEventHandler(itm.Name);
		}

		public void SelectItemByName(string itemName)
		{
		    foreach (MenuBox menuBox in menuBoxes)
		    {
		        foreach (MenuItemBase mi in menuBox.MenuItems)
		        {
		            if (mi is MenuItem)
		            {
		                MenuItem itm = (MenuItem) mi;
		                // The loop does not stop at the first match, so if several items share the
		                // name, the last one found stays selected.
		                if (itm.Name == itemName)
		                    SelectItem(itm);
		            }
		        }
		    }
		}

		private void SelectItem(MenuItem itm)
		{
			// An item with HideSelection leaves the current highlight unchanged in every group.
			if (itm.HideSelection)
				return;
			foreach (MenuBox menuBox in menuBoxes)
				menuBox.SelectedItem = (menuBox == itm.Owner) ? itm : null;
		}

		public MenuBox AddMenuBox(string text)
		{
			var mb = new MenuBox(text, innerEventHandler, this, true);
			menuBoxes.Add(mb);
			return mb;
		}

		public MenuBox AddMenuBox(string text, bool defaultExpanded)
		{
			var mb = new MenuBox(text, innerEventHandler, this, defaultExpanded);
			menuBoxes.Add(mb);
			return mb;
		}

		public void Refresh()
		{
			if (ThemeManager.CurrentTheme != null)
			{
				LockWindow(parentControl.Handle);
				try
				{
					if (panel != null)
					{
						panel.Controls.Clear();
					}
					else
					{
						panel = new Panel();
						panel.Dock = DockStyle.Fill;
						parentControl.Controls.Add(panel);
					}

					// For example, groups of height 27 and 95 start at 19 and 19 + 27 + 19 = 65.
					int top = OuterMargin;
					foreach (MenuBox menuBox in menuBoxes)
					{
						top += menuBox.RenderOnControl(panel, top);
						top += OuterMargin;
					}
				}
				finally
				{
					// Runs in finally so the window is unlocked even if a render throws.
					LockWindow(IntPtr.Zero);
				}
			}
		}
	}
}
