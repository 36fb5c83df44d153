/*
 * Stores and reads GUI settings as registry values under a root key kept in the current
 * AppDomain's data slot, so every caller in the domain shares one root. InitializeGuiPersistance
 * must run first: until a root is set, saves do nothing and loads return the caller's default. A
 * sub-path is appended to the root after one leading and one trailing backslash are trimmed.
 * SaveFormState and LoadFormState use these calls to keep a form's size and position under a key
 * built from its type name and caption, and loading fits the result onto the primary screen.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Dalnovik.Settings;

namespace Dalnovik.Gui
{
	public class GuiPersistance
	{
		private const string PropertyNameRegistryRoot = "DalnoVikGuiRegistryRoot";

		/// <summary>
		/// The private constructor blocks instances, so every member is used statically.
		/// </summary>
		private GuiPersistance()
		{}

		private static string RegistryRoot
		{
		    get
		    {
                string root = "";
                try
                {
                    // GetData returns null when the slot was never set, and ?? turns that into "".
                    // Callers read "" as not initialized. An exception, such as a failed cast of a
                    // non-string slot value, also ends in "".
                    root = (string)AppDomain.CurrentDomain.GetData(PropertyNameRegistryRoot) ?? "";
                }
                catch (Exception)
                {}
                return root;
            }
		    set { AppDomain.CurrentDomain.SetData(PropertyNameRegistryRoot, value); }
		}

		public static void InitializeGuiPersistance(string registryRoot)
		{
			RegistryRoot = registryRoot;
		}

		public static void SaveValue(string valueName, object value)
		{
			string rootKey = RegistryRoot;
			// The getter never returns null, so this != "" test matches the IsNullOrEmpty test
			// used by the loads.
			if (rootKey != "")
			{
				RegistryWrapper.SetUserRegistryValue(rootKey, valueName, value);
			}
		}

		public static void SaveValue(string subPath, string valueName, object value)
		{
			string rootKey = RegistryRoot;
			if (rootKey != "")
			{
				if (!String.IsNullOrEmpty(subPath))
				{
					// Only one backslash is trimmed from each end. For example, "\\Menues\\"
					// becomes "Menues", and the key becomes root + "\\Menues".
					if (subPath.Substring(0,1) == "\\")
					{
						subPath = subPath.Substring(1);
					}
					if (subPath.Substring(subPath.Length-1, 1) == "\\")
					{
						subPath = subPath.Substring(0, subPath.Length-1);
					}
					rootKey = rootKey + "\\" + subPath;
				}
				RegistryWrapper.SetUserRegistryValue(rootKey, valueName, value);
			}
		}

		public static object LoadValue(string valueName)
		{
			return LoadValue(valueName, null);
		}

		public static object LoadValue(string valueName, object defaultValue)
		{
			object retVal = defaultValue;
			string rootKey = RegistryRoot;
			if (!String.IsNullOrEmpty(rootKey))
			{
				retVal = RegistryWrapper.GetRegistryValueFromUserOrMachine(rootKey, valueName, defaultValue);
			}
			return retVal;
		}

		public static object LoadValue(string subPath, string valueName, object defaultValue)
		{
			object retVal = defaultValue;
			string rootKey = RegistryRoot;
			if (!String.IsNullOrEmpty(rootKey))
			{
				if (!String.IsNullOrEmpty(subPath))
				{
					if (subPath.Substring(0,1) == "\\")
					{
						subPath = subPath.Substring(1);
					}
					if (subPath.Substring(subPath.Length-1, 1) == "\\")
					{
						subPath = subPath.Substring(0, subPath.Length-1);
					}
					rootKey = rootKey + "\\" + subPath;
				}
				retVal = RegistryWrapper.GetRegistryValueFromUserOrMachine(rootKey, valueName, defaultValue);
			}
			return retVal;
		}

		public static void SaveFormState(Form form)
		{
			StringBuilder sb = new StringBuilder();
			// Builds a key such as "Forms/MainForm_Editor" from the type name and caption, so a
			// form whose caption changes reads and writes a different key.
			sb.Append("Forms/");
			sb.Append(form.GetType().Name);
			sb.Append("_");
			sb.Append(form.Text);
			string subPath = sb.ToString();

			try
			{
				// Returns a maximized or minimized form to Normal before reading it, so the values
				// stored are the normal bounds. This also restores the window on screen.
				if (form.WindowState != FormWindowState.Normal)
					form.WindowState = FormWindowState.Normal;

				SaveValue(subPath, "Width", form.Width);
				SaveValue(subPath, "Height", form.Height);
				SaveValue(subPath, "Left", form.Left);
				SaveValue(subPath, "Top", form.Top);
			}
			catch (Exception)
			{
				//ignore all exceptions
			}
		}

		public static void LoadFormState(Form form)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Forms/");
			sb.Append(form.GetType().Name);
			sb.Append("_");
			sb.Append(form.Text);
			string subPath = sb.ToString();

			//first read...
			try
			{
				// Each read uses the form's current value as the default. A stored value that is
				// not an int throws at the cast and is caught below, and the properties after it
				// stay unread.
				form.Width = (int)LoadValue(subPath, "Width", form.Width); 
				form.Height = (int)LoadValue(subPath, "Height", form.Height);
				form.Left = (int)LoadValue(subPath, "Left", form.Left);
				form.Top = (int)LoadValue(subPath, "Top", form.Top);
			}
			catch (Exception)
			{
				//ignore all exceptions
			}

			//...then validate
			System.Drawing.Rectangle bounds = Screen.PrimaryScreen.WorkingArea;
			// Clamps the form to the working area. For example, with a 1920x1040 area at 0,0, a
			// saved width of 2000 becomes 1920.
			form.Width = Math.Min(bounds.Width, form.Width);
			form.Height = Math.Min(bounds.Height, form.Height);
			// Width is already clamped, so bounds.Right - form.Width is never left of bounds.Left.
			// For example, Left 1800 with width 400 gives min(1800, 1520) = 1520.
			form.Left = Math.Max(Math.Min(form.Left, bounds.Right - form.Width), bounds.Left);
			form.Top = Math.Max(Math.Min(form.Top, bounds.Bottom - form.Height), bounds.Top);
		}
	}
}
