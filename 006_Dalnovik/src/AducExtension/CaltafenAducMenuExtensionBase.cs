using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Security;
using System.Text;
using Microsoft.Win32;
using DalnoVik.AducExtension.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using Dalnovik.Diagnostics;

namespace DalnoVik.AducExtension
{
	/// <summary>
	/// JalvoTec
	/// </summary>
	public abstract class CaltafenAducMenuExtensionBase : IShellExtInit, IContextMenu
	{
		/// <summary>
		/// A collection of the menu commands added to the context menu
		/// </summary>
		protected Dictionary<int, CaltafenAducCommand> MenuItems = new Dictionary<int, CaltafenAducCommand>();
		
		/// <summary>
		/// Filled by IShellExtInit.Initialize with one LDAP path per selected object; stays null
		/// when Initialize fails, and RunCommand may insert the command parameter at index 0.
		/// </summary>
		private List<string> selectedObjects;
		/// <summary>
		/// Set by QueryContextMenu on a 32-bit process under 64-bit Windows; from then on any
		/// invoked command restarts the console instead of running a registry command.
		/// </summary>
		private bool _mustRestartIn64Mode;

		private const string AducExtensionName = "JalvoTec";
		/// <summary>
		/// The registry root for the extension settings
		/// </summary>
		private const string AducExtensionsRegistryKeyRoot = @"Software\Dalnovik\Caltafen Aduc Commands\";

		/// <summary>
		/// Name of the subkey under AducExtensionsRegistryKeyRoot that holds this object type's
		/// commands, e.g. "User" reads Software\Dalnovik\Caltafen Aduc Commands\User.
		/// </summary>
		internal abstract string ExtensionRegistrySubKey { get; }

		#region Win32
		/// <summary>
		/// PInvoke class
		/// </summary>
		private class Win32
		{
			/// <summary>
			/// Creates a new clipborad format
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int RegisterClipboardFormat(string lpszFormat);

			/// <summary>
			/// Insert a context menu item 
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int InsertMenuItem(uint hmenu, uint uposition, uint uflags,
				ref MenuItemInfo mii);

			/// <summary>
			/// Determines whether a handle is a menu handle
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool IsMenu(IntPtr Menu);

			/// <summary>
			/// Creates a popup menu
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr CreatePopupMenu();

			/// <summary>
			/// Insert a new context menu item.
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int InsertMenu(uint hMenu, uint uPosition, uint uFlags,
				uint uIDNewItem, string lpNewItem);

			/// <summary>
			/// Appends a new item to a menu
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int AppendMenu(uint hMenu, uint uFlags,
				uint uIDNewItem, string lpNewItem);

			/// <summary>
			/// Retrieves the number of items in the specified menu.
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int GetMenuItemCount(IntPtr hMenu);

			/// <summary>
			/// Retrieves information about a menu item.
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int GetMenuItemInfo(IntPtr hMenu, uint uItem,
				bool fByPosition, ref MenuItemInfo mii);

			/// <summary>
			/// Retrieves the MenuID of the menu item located at the passed-in position.
			/// </summary>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern int GetMenuItemID(IntPtr hMenu, int nPos);

			/// <summary>
			/// Gets the text of a menu item
			/// </summary>
			[DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int GetMenuString(IntPtr hMenu, uint uIDItem,
				[MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpString, int nMaxCount, uint uFlag);

			/// <summary>
			/// Copies a Unicode string
			/// </summary>
			[DllImport("kernel32", CharSet = CharSet.Unicode)]
			public static extern IntPtr lstrcpynW(IntPtr dest, IntPtr src, int len);

			/// <summary>
			/// Copies a Ansi string
			/// </summary>
			[DllImport("kernel32", CharSet = CharSet.Ansi)]
			public static extern IntPtr lstrcpynA(IntPtr dest, IntPtr src, int len);
		}
		#endregion

		/// <summary>
		/// MARK: IContextMenu implementation
		/// </summary>
		int IContextMenu.QueryContextMenu(uint hMenu, uint iMenu, int idCmdFirst, uint idCmdLast, uint uFlags)
		{
			Tracer.LogEntrance(hMenu, iMenu, idCmdFirst, idCmdLast, uFlags);

			int nextMenuInsertPosition;

			// CMF_DEFAULTONLY is set: only the default item is wanted,
			// so no commands are added.
			if ((uFlags & 1u) == 1u)
			{
				return 0;
			}

			nextMenuInsertPosition = 0;

			// In 32-bit mode only the single restart item is offered and the registry commands are
			// not read at all.
			if (CurrentProcessInformation.ProcessArchitecture == ProcessArchitecture.ProcessIs32BitOn64BitOs)
			{
				_mustRestartIn64Mode = true;
				
				// Insert one menu item that will do a restart in 64-bit mode
				CaltafenAducCommand newMenuItem = new CaltafenAducCommand
				{
					Command = "Caltafen"
				};

				// Menu command IDs are idCmdFirst plus the zero-based position, and MenuItems is
				// keyed by that same position, so InvokeCommand can look the item up by the offset
				// it receives.
				uint menuPosition = (uint)(idCmdFirst + nextMenuInsertPosition);
				newMenuItem.HelpText = "";

				Win32.InsertMenu(hMenu, menuPosition, 0, menuPosition, newMenuItem.Command);

				MenuItems.Add(nextMenuInsertPosition, newMenuItem);

				int returnValue = nextMenuInsertPosition + 1;
				nextMenuInsertPosition += 1;

				// The return value is the offset of the last used ID plus one, here 1 for the
				// single item.
				return returnValue;
			}

			try
			{
				// Get any settings in the registry for our command(s)
				List<CaltafenAducCommand> commandsFoundInRegistry = new List<CaltafenAducCommand>();
				// Machine-wide commands come first, then per-user ones; a command defined in both
				// hives appears twice.
				commandsFoundInRegistry.AddRange(GetAllMenuItems(Registry.LocalMachine));
				commandsFoundInRegistry.AddRange(GetAllMenuItems(Registry.CurrentUser));

				Tracer.Log("Starting adding the commands to the context menu");

				foreach (CaltafenAducCommand menuItem in commandsFoundInRegistry)
				{
					// Only add the item if it's allowed. 
					// Menu item allowed if:
					//	* The command is not a singleton 
					//	* or no more than one object is selected
					if (!menuItem.Singleton || selectedObjects.Count <= 1)
					{
						uint menuPosition = (uint)(idCmdFirst + nextMenuInsertPosition);

						var result = Win32.InsertMenu(hMenu, menuPosition, 0, menuPosition, menuItem.Command);
						Tracer.Log("Return code from InsertMenu is '{0}'", result);
						if (result == 0)
						{
							// Throwing stops the loop, so commands after a failed insert are not
							// added, but the ones already inserted stay in MenuItems.
							throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
						}

						Tracer.Log("Command '{0}' with ID '{1}' added to position '{2}'", menuItem.Command, menuPosition, nextMenuInsertPosition);

						MenuItems.Add(nextMenuInsertPosition, menuItem);

						nextMenuInsertPosition += 1;
					}
				}
			}
			catch (Exception ex)
			{
				string errorMessage = string.Format(CultureInfo.InvariantCulture,
					"An unexpected error occured in IContextMenu.QueryContextMenu. Error message is:\\r{0}", ex);

				Tracer.Log(errorMessage);
				Logger.LogToEventLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, 1000);
			}

			// With n items added this returns n + 1, and with none it returns 1.
			int returnValueOnSuccess = nextMenuInsertPosition + 1;

			Tracer.LogExit(returnValueOnSuccess);
			return returnValueOnSuccess;
		}

		/// <summary>
		/// Retrieves a menu item, provides the help text of the command and submenus supported
		/// </summary>
		int IContextMenu.GetCommandString(int idCmd, uint uFlags, int pwReserved, IntPtr commandString, int cchMax)
		{
			Tracer.LogEntrance(idCmd, uFlags, pwReserved, commandString, cchMax);

			try
			{
				Tracer.Log("MenuItems.Count: '{0}'", MenuItems.Count);
				Tracer.Log("flags: '{0}'", (GCS)uFlags);

				// Returns early when no items were added, so the dictionary lookup below cannot
				// fail for an empty menu.
				if (MenuItems.Count == 0)
					return 0;

				// idCmd is the zero-based offset from idCmdFirst, which is the same key
				// QueryContextMenu used; an unknown offset throws KeyNotFoundException, which the
				// catch logs.
				CaltafenAducCommand currentMenuItem = MenuItems[idCmd];
				string commandHelpText = currentMenuItem.HelpText;

				Tracer.Log("commandHelpText: '{0}'", commandHelpText);

				// Truncates to cchMax - 1 characters so the copied text and its terminating null
				// fit the caller's buffer; e.g. cchMax 10 keeps 9 characters.
				if (commandHelpText.Length >= cchMax)
				{
					commandHelpText = commandHelpText.Substring(0, cchMax - 1);
				}

				switch (uFlags)
				{
					case 4: // GCS_VERBW
						// unicode char is requested, define case so it does not get to default
						Tracer.Log("Entering VERBW");
						break;
					case 0: // GCS_VERBA
						// Ansi char is requested, define case so it does not get to default
						Tracer.Log("Entering VERBA");
						break;
					case 5: // GCS_HELPTEXTW
						// Explorer using the unicode API wants the help text
						Tracer.Log("Entering HELPTEXTW");

						// The help text is copied into unmanaged memory first because lstrcpynW
						// copies between two pointers; the copy is freed right after.
						IntPtr unicodeStringPointer = Marshal.StringToHGlobalUni(commandHelpText);

						Win32.lstrcpynW(commandString, unicodeStringPointer, cchMax);

						Marshal.FreeHGlobal(unicodeStringPointer);
						break;
					case 1: // GCS_HELPTEXTA
						// Explorer using the ANSI API wants the help text (untested)
						Tracer.Log("Entering HELPTEXT");

						IntPtr ansiStringPointer = Marshal.StringToHGlobalAnsi(commandHelpText);

						Win32.lstrcpynA(commandString, ansiStringPointer, cchMax);

						Marshal.FreeHGlobal(ansiStringPointer);

						break;
					case 6: // GCS_VALIDATEW
						// unicode char is requested, define case so it does not get to default
						Tracer.Log("Entering VALIDATEW");
						break;
					case 2: // GCS_VALIDATEA
						// Ansi char is requested, define case so it does not get to default
						Tracer.Log("Entering VALIDATEA");
						break;
					default:
						Tracer.Log("Default case hit!");
						break;
				}
			}
			catch (Exception ex)
			{
				string errorMessage = string.Format(CultureInfo.InvariantCulture,
					"An unexpected error occured in IContextMenu.GetCommandString. Error message is:\\r{0}", ex);

				Tracer.Log(errorMessage);
				Logger.LogToEventLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, 1000);
			}

			Tracer.LogExit();

			return 0;
		}

		/// <summary>
		/// Handles a command
		/// </summary>
		void IContextMenu.InvokeCommand(IntPtr commandInfoPointer)
		{
			Tracer.LogEntrance(commandInfoPointer);

			try
			{
				// The structure type is found by name, so renaming or moving INVOKECOMMANDINFO
				// makes this return null and the marshalling below fail.
				Type INVOKETYPE = Type.GetType("DalnoVik.AducExtension.INVOKECOMMANDINFO");

				INVOKECOMMANDINFO commandInvoked =
					(INVOKECOMMANDINFO)Marshal.PtrToStructure(commandInfoPointer, INVOKETYPE);

				// Only the low word of the verb field is used as a menu offset; a verb given as a
				// string pointer would produce an unrelated number here.
				int verb = ((IntPtr)commandInvoked.verb).ToInt32();
				Tracer.Log("Menu item '{0}' selected", verb);

				this.RunCommand(verb);
			}
			catch (Exception ex)
			{
				Tracer.Log(ex.ToString());

				string message = string.Format(CultureInfo.InvariantCulture,
					"An unexpected error occured in IContextMenu.InvokeCommand. Error message is '{0}'.", ex.Message);

				// Errors while running a command are shown to the user, unlike the other interface
				// methods, which only log them.
				System.Windows.Forms.MessageBox.Show(message, AducExtensionName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// MARK: IShellExtInit implementation
		/// </summary>
		void IShellExtInit.Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID)
		{
			string errorMessage;

			try
			{
				// Tracing and logging are set up here, since Initialize is the first call the
				// console makes on this object.
				InitializeTracing();
				Logger.InitializeLogging(AducExtensionName);
				Tracer.LogEntrance(pidlFolder, lpdobj, hKeyProgID);

				if (lpdobj == IntPtr.Zero)
					throw new ArgumentNullException("lpdobj");

				// Registering an existing format name returns the same ID, so each call yields the
				// format the console uses for its selection data.
				int cf = Win32.RegisterClipboardFormat("DsObjectNames");

				Tracer.Log("RegisterClipboardFormat returned '{0}'", cf);

				if (cf == 0)
					throw new Exception("No cliboard format registered");

				IDataObject dataObject = null;
				try
				{
					// The data object is released in the finally block so the COM reference is
					// dropped even when GetData throws.
					dataObject = (IDataObject)Marshal.GetObjectForIUnknown(lpdobj);

					FORMATETC formatetc = new FORMATETC
					{
						cfFormat = (short)cf,
						ptd = IntPtr.Zero,
						dwAspect = DVASPECT.DVASPECT_CONTENT,
						lindex = -1,
						tymed = TYMED.TYMED_HGLOBAL
					};

					// Requests the selection as an HGLOBAL whose pointer is then read directly as
					// a DSOBJECTNAMES block.
					dataObject.GetData(ref formatetc, out var stgmedium);

					var dataObjectPointer = stgmedium.unionmember;

					Tracer.Log("Pointer to data is {0}", dataObjectPointer.ToString());

					// Any failure leaves selectedObjects null; it is logged and not rethrown, so
					// the console keeps running.
					this.selectedObjects = GetSelectedObjectsFromDataObjectPointer(dataObjectPointer);
				}
				finally
				{
					if (dataObject != null)
					{
						Marshal.ReleaseComObject(dataObject);
					}
				}

				Tracer.LogExit();
			}
			catch (Exception ex)
			{
				errorMessage = String.Format(
					CultureInfo.InvariantCulture,
					"An unexpected error occured in IShellExtInit.Initialize." +
					"Error message is:\\r{0}",
					ex);

				Tracer.Log(errorMessage);
				Logger.LogToEventLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, 1000);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Get all the menu items
		/// </summary>
		private List<CaltafenAducCommand> GetAllMenuItems(RegistryKey registryHive)
		{
			Tracer.LogEntrance(registryHive);

			List<CaltafenAducCommand> menuItems = new List<CaltafenAducCommand>();

			// Path.Combine gives e.g. Software\Dalnovik\Caltafen Aduc Commands\Group, because the
			// root already ends in a backslash.
			string registryKeyPath = Path.Combine(AducExtensionsRegistryKeyRoot, this.ExtensionRegistrySubKey);

			using (RegistryKey aducExtensionsRegistryKey = registryHive.OpenSubKey(registryKeyPath))
			{
				if (aducExtensionsRegistryKey == null)
				{
					Tracer.Log("The registry key '{0}' could not be found, no menu commands will be added", registryKeyPath);
				}
				else
				{
					string[] menuCommands = aducExtensionsRegistryKey.GetSubKeyNames();

					foreach (string commandName in menuCommands)
					{
						Tracer.Log("Process command '{0}'", commandName);
						using (RegistryKey menuCommandRegistryKey = aducExtensionsRegistryKey.OpenSubKey(commandName))
						{
							if (menuCommandRegistryKey == null)
							{
								Tracer.Log("The registry key for '{0}' could not be found as a subkey to '{1}', the command will not be added", commandName, registryKeyPath);
							}
							else
							{
								// The localized subkey is named by the UI culture's numeric LCID,
								// e.g. "1033"; when it is missing this is null and only the
								// neutral values are read.
								using (RegistryKey localizedCommandRegistryKey =
									menuCommandRegistryKey.OpenSubKey(
										CultureInfo.CurrentUICulture.LCID.ToString()))
								{
									CaltafenAducCommand currentMenuInformation = new CaltafenAducCommand();

									try
									{
										// AssemblyToExecute and CommandText have no default, so a
										// missing value throws and the catch below skips only this
										// command.
										currentMenuInformation.Assembly
											= ReadStringValue("AssemblyToExecute", menuCommandRegistryKey, localizedCommandRegistryKey);
										currentMenuInformation.Command
											= ReadStringValue("CommandText", menuCommandRegistryKey, localizedCommandRegistryKey);
										currentMenuInformation.HelpText
											= ReadStringValue("HelpText", menuCommandRegistryKey, localizedCommandRegistryKey, "");
										currentMenuInformation.CommandParameter
											= ReadStringValue("SpecialTag", menuCommandRegistryKey, localizedCommandRegistryKey, "");
										currentMenuInformation.UseArgumentFile
											= ReadBoolValue("UseArgumentFile", menuCommandRegistryKey);
										currentMenuInformation.SeparateProcess
											= ReadBoolValue("SeparateProcess", menuCommandRegistryKey);

										// Due to a spelling error from the developer (me), Singelton was singelton. With the change
										// to Singleton, check if the new value should be used, or fall back to the old one
										currentMenuInformation.Singleton = 
											menuCommandRegistryKey.GetValue("Singleton") != null ?
											ReadBoolValue("Singleton", menuCommandRegistryKey) : 
											ReadBoolValue("Singelton", menuCommandRegistryKey);

										// Commands are added in the order GetSubKeyNames returns
										// them, and that order sets their menu order.
										menuItems.Add(currentMenuInformation);
									}
									catch (Exception ex)
									{
										string errorMessage = string.Format(
											"An error occured when reading the configuration for command '{0}' from the registry path '{1}'. Error message is '{2}'.", 
											commandName, registryKeyPath, ex.Message);

										Tracer.Log(errorMessage);
										Logger.LogToEventLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, 1000);
									}
								} // using localizedCommandRegistryKey
							} // else - command registry key not found
						} // using menuCommandRegistryKey
					} // foreach command found
				} // else aducExtensionsRegistryKey not found
			} // using regkey

			Tracer.LogExit(menuItems);

			return menuItems;
		}
		
		/// <summary>
		/// Reads string from registry
		/// </summary>
		private static string ReadStringValue(string valueName, RegistryKey neutral, RegistryKey localized)
		{
			Tracer.LogEntrance(valueName, neutral, localized);

			// What to do if no value with that name could be found? The default value for this function is not to have one..

			var result = ReadStringValue(valueName, neutral, localized, null);

			Tracer.LogExit(result);
			return result;
		}

		/// <summary>
		/// Reads string from registry
		/// </summary>
		private static string ReadStringValue(string valueName, RegistryKey neutral, RegistryKey localized, string defaultValue)
		{
			Tracer.LogEntrance(valueName, neutral, localized, defaultValue);

			string value = null;

			// If a localized registry key is present then try to read the value from that
			if (localized != null)
			{
				// The cast throws InvalidCastException for a value that is not a string, e.g. a
				// DWORD.
				value = (string)localized.GetValue(valueName);
			}

			if (value == null)
			{
				Tracer.Log("No value found in the localized registry key, look in the language netural key");

				// No value found in the localized registry key, look in the language netural key
				value = (string)neutral.GetValue(valueName);
			}

			// Without a default, a value missing from both keys throws, and the caller skips the
			// whole command.
			if (value == null && defaultValue != null)
				value = defaultValue;


			Tracer.LogExit(value);

			if (value == null)
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "The value '{0}' was not found", valueName));

			return value;
		}

		/// <summary>
		/// Reads Bool from registry
		/// </summary>
		private static bool ReadBoolValue(string value, RegistryKey neutral)
		{
			Tracer.LogEntrance(value, neutral);

			// A missing value counts as false; any value greater than 0 counts as true. A
			// non-DWORD value makes the cast throw.
			int nonLocalizedValue = (int)neutral.GetValue(value, 0);
			var result = nonLocalizedValue > 0;

			Tracer.LogExit(result);
			return result;
		}

		/// <summary>
		/// Gets an enumerable named objects from DSOBJECTNAMES struct pointer.
		/// </summary>
		/// <param name="dataObject">Pointer to the specific data</param>
		/// <returns>
		/// List with LDAP path (CN=Foo,DC=contoso,DC=com) to selected objects
		/// </returns>
		private static List<string> GetSelectedObjectsFromDataObjectPointer(IntPtr dataObject)
		{
			List<string> namedObjectsWithPath = new List<string>();

			// Read count
			var intializationObject =
				(DSOBJECTNAMES)Marshal.PtrToStructure(
					dataObject, typeof(DSOBJECTNAMES));

			// cItems is the number of selected objects; each one stores a name string and then a
			// class string.
			uint selectedObjectCount = intializationObject.cItems;

			Tracer.Log("Number of selected objects: '{0}'.", selectedObjectCount.ToString());

			// Read offset to the first
			int offset = intializationObject.aObjects.offsetName;
			// This assumes the name and class strings of each object are packed back to back, so
			// each next offset is found by skipping the previous string.
			for (int objectIndex = 0; objectIndex < (int)selectedObjectCount; objectIndex++)
			{
				// Read the AD path
				var namedObjectWithPath = Marshal.PtrToStringUni(
					PointerOffset(dataObject, offset));

				if (namedObjectWithPath == null)
					throw new Exception("Could not get the LDAP path for the selected AD object");

				namedObjectsWithPath.Add(namedObjectWithPath);

				// Go to the class
				offset += (namedObjectWithPath.Length * 2) + 2;

				// read class
				var namedObjectType = Marshal.PtrToStringUni(
					PointerOffset(dataObject, offset));

				if (namedObjectType == null)
					throw new Exception("Could not get class for the selected AD object");

				Tracer.Log("Object type is '{0}'.", namedObjectType);

				// Go to next opject
				offset += (namedObjectType.Length * 2) + 2;
			}

			return namedObjectsWithPath;
		}

		/// <summary>
		/// Move pointer
		/// </summary>
		private static IntPtr PointerOffset(IntPtr src, int offset)
		{
			// Pointer arithmetic is done on an integer of the process's own pointer width, so the
			// 4-byte case never truncates an address.
			switch (IntPtr.Size)
			{
				case 4:
					int p32 = src.ToInt32();
					return new IntPtr(p32 + offset);

				case 8:
					long p64 = src.ToInt64();
					return new IntPtr(p64 + offset);

				default:
					throw new NotSupportedException("This is running on a unsupported processoer architecture");
			}
		}

		/// <summary>
		/// Initialize tracing
		/// </summary>
		private static void InitializeTracing()
		{
			string logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Dalnovik";

			if (!Directory.Exists(logDirectory))
			{
				Directory.CreateDirectory(logDirectory);
			}

			// Trace output is written only when the Debug value under the root key is 1 or more.
			int debugLevel = RegistrySettings.ReadInt32(AducExtensionsRegistryKeyRoot, "Debug", 0);

			Tracer.InitializeTracing(debugLevel >= 1, Path.Combine(logDirectory, @"JalvoTec.log"), true);
			Tracer.LogDiagnosticsInfo();
		}

		/// <summary>
		/// Run the command on the AD object
		/// </summary>
		private void RunCommand(int idCommand)
		{
			Tracer.LogEntrance(idCommand);

			if (_mustRestartIn64Mode)
			{
				RestartIn64BitMode();
				return;
			}

			CaltafenAducCommand serverCommand = MenuItems[idCommand];

			// Create a application domain based on the location of the assembly we should execute
			string pathToAssemblyDirectory = Path.GetDirectoryName(serverCommand.Assembly);

			Tracer.Log("The base directory will be '{0}'", pathToAssemblyDirectory);

			// Insert the special tag?
			if (!String.IsNullOrEmpty(serverCommand.CommandParameter))
			{
				Tracer.Log("Adding the parameter '{0}' to the start of the parameter list", serverCommand.CommandParameter);

				// This changes selectedObjects itself, so invoking a second command in the same
				// instance also passes the parameter inserted here.
				selectedObjects.Insert(0, serverCommand.CommandParameter);
			}

			Tracer.Log("Preparing to execute assembly '{0}'", serverCommand.Assembly);

			string[] args;


			if (serverCommand.UseArgumentFile)
			{
				var tempFile = Path.GetTempFileName();
				File.WriteAllLines(tempFile, selectedObjects.ToArray(), System.Text.Encoding.UTF8);
				// The program gets only "@<path>" and must read one object per line from that
				// UTF-8 file.
				args = new [] { "@\"" + tempFile + "\"" };
			}
			else
			{
				args = selectedObjects.ToArray();
			}

			if (serverCommand.SeparateProcess)
			{
				var sb = new StringBuilder();
				// Quote each argument and escape embedded quotes for CreateProcess.
				foreach (var arg in args)
				{
					// Each argument is wrapped in quotes and inner quotes become \", e.g. CN=a"b
					// becomes "CN=a\"b".
					sb.AppendFormat("\"{0}\" ", arg.Replace("\"", "\\\""));
				}
				var command = sb.ToString();
				var info = new System.Diagnostics.ProcessStartInfo(serverCommand.Assembly, command);
				info.UseShellExecute = false;
				using(System.Diagnostics.Process.Start(info)) { }
			}
			else
			{
				// Evidence only for dynamically loaded assemblies
				Evidence evidence = new Evidence();

				// The new domain's base directory is the target assembly's folder, so its
				// dependencies are resolved from there.
				var appDomain = CreateAppDomain(pathToAssemblyDirectory, evidence);

				appDomain.ExecuteAssembly(serverCommand.Assembly, args);

				// The domain is unloaded only after ExecuteAssembly returns, so the invoked
				// program blocks the console until it ends.
				AppDomain.Unload(appDomain);
			}

			// The extension is unloaded after this method finishes, so this is the best place
			// to do a GC collect .
			GC.Collect();

			Tracer.LogExit();
		}

		/// <summary>
		/// Restart ADUC in 64-bit mode
		/// </summary>
		private static void RestartIn64BitMode()
		{

			var result = System.Windows.Forms.MessageBox.Show(
				null, 
				"The Caltafen extension to Active Directory Users and Computers must be started from 64-bit mmc.exe on a 64-bit computer, but this is 32-bit mmc.exe.\r\n\r\nDo you want to restart in 64-bit mode?",
				"Restart in 64-bit mode?", 
				System.Windows.Forms.MessageBoxButtons.YesNoCancel,
				System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);

			if (result != System.Windows.Forms.DialogResult.Yes)
			{
				Tracer.Log("User cancelled");
				return;
			}

			Tracer.Log("User selected to start in 64-bit mode");

			// "sysnative" is the parent of the system folder plus sysnative, which lets a 32-bit
			// process reach the 64-bit mmc.exe without file system redirection.
			var mmcPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System)), "sysnative\\mmc.exe");

			Tracer.Log("Mmc:  '{0}'", mmcPath);

			// Since the path to this assembly is not available here (COM object, and the path
			// to the assembly can not be obtained from the Assembly object), get the current
			// arguments and add the -64 argument
			var args = BuildArgumentsToMmcExe();

			Tracer.Log("args: '{0}'", args);

			var info = new System.Diagnostics.ProcessStartInfo(mmcPath, args);
			info.UseShellExecute = false;

			using (System.Diagnostics.Process.Start(info))
			{
			}

			try
			{
				// The current console is closed only after the 64-bit console has been started, so
				// the user is never left with neither.
				System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
			}
			catch (Exception)
			{
				// If mmc.exe is busy, it can hang on a modal window when the assembly is unloaded. Give it a 
				// chance to close normally first and then try to kill it
			}

			// Waits a second for a normal close before killing the process.
			System.Threading.Thread.Sleep(1000);

			try
			{
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
			catch (Exception)
			{
				// Ignore
			}
		}

		/// <summary>
		/// Builds the restart arguments from this process's own command line, without "-32" and
		/// with "-64" added.
		/// </summary>
		private static string BuildArgumentsToMmcExe()
		{
			var argumentsText = new StringBuilder();

			var arguments = new List<string>();
			// GetCommandLineArgs includes the program path as its first element, so that element
			// is dropped and only the real arguments are passed on.
			arguments.AddRange(Environment.GetCommandLineArgs());
			arguments.RemoveAt(0);
			arguments.Remove("-32");
			arguments.Add("-64");

			foreach (var argument in arguments)
			{
				if (argumentsText.Length > 0)
				{
					argumentsText.Append(" ");
				}
				// Arguments are joined with spaces and no quoting, so an argument containing a
				// space gets split in the new process.
				argumentsText.Append(argument);
			}
			return argumentsText.ToString();
		}

		/// <summary>
		/// Create application domain to execute the assembly in
		/// </summary>
		private static AppDomain CreateAppDomain(string pathToAssemblyDirectory, Evidence evidence)
		{
			AppDomainSetup appDomainInformation = new AppDomainSetup
			{
				ApplicationBase = pathToAssemblyDirectory
			};

			// The domain gets MyComputer zone evidence; the assembly executed in it runs with the
			// domain's evidence.
			evidence.AddHost(new Zone(SecurityZone.MyComputer));

			AppDomain appDomain = AppDomain.CreateDomain("CaltafenADX", evidence, appDomainInformation);
			Tracer.Log("AppDomain created");

			return appDomain;
		}
	}

	#region WINAPI_DECLARATIONS
	///<summary>
	///Clipboard Formats
	///</summary> 
	public enum CLIPFORMAT : int
	{
		CF_TEXT = 1,
		CF_BITMAP = 2,
		CF_METAFILEPICT = 3,
		CF_SYLK = 4,
		CF_DIF = 5,
		CF_TIFF = 6,
		CF_OEMTEXT = 7,
		CF_DIB = 8,
		CF_PALETTE = 9,
		CF_PENDATA = 10,
		CF_RIFF = 11,
		CF_WAVE = 12,
		CF_UNICODETEXT = 13,
		CF_ENHMETAFILE = 14,
		CF_HDROP = 15,
		CF_LOCALE = 16,
		CF_MAX = 17,
		CF_OWNERDISPLAY = 0x80,
		CF_DSPTEXT = 0x81,
		CF_DSPBITMAP = 0x82,
		CF_DSPMETAFILEPICT = 0x83,
		CF_DSPENHMETAFILE = 0x8E,
		CF_PRIVATEFIRST = 0x200,
		CF_PRIVATELAST = 0x2FF,
		CF_GDIOBJFIRST = 0x300,
		CF_GDIOBJLAST = 0x3FF
	}
	#endregion
}
