/*
 * Registers five pinned management commands in the local machine registry when the product is
 * installed, and removes them when it is uninstalled. Install writes a command only if the AdxFile
 * install parameter resolves to a UI path. Each command is then stored twice: once under the
 * pinning root, with its display name and command line, and once under each of four extension
 * points (Computer, Ou, Domain, Group), pointing at that UI path. Uninstall deletes the same five
 * GUID subkeys from all of these places. It does this without checking the path.
 */
using System.ComponentModel;
using System.Collections;
using Microsoft.Win32;  // RegistryKey
using Dalnovik.Adx;
using System.IO;
using Dalnovik.Settings;
using System.Configuration.Install;
using System.Diagnostics.CodeAnalysis;

namespace Dalnovik.GPUpdate.Command
{
	/// <summary>
	/// RunInstaller(true) lets installer tooling such as InstallUtil find this class and call
	/// Install and Uninstall on it.
	/// </summary>
	[RunInstaller(true)]
	public class GPUpdateInstaller : CaltafenAdxCommandInstaller
	{
		private const string extensionsRegistryRoot = "Software\\Dalnovik\\Caltafen Aduc Commands";
		private const string pinningRegistryRoot = "Software\\Dalnovik\\Caltafen Adx\\PinnedCommands";
		/// <summary>
		/// These five GUIDs are subkey names under both roots, so Install and Uninstall must keep
		/// the same set or leftover keys remain after uninstall.
		/// </summary>
		private const string pinIdGpUpdate = "C32F9CCF-FC54-4064-BBCE-D456B84FA9F9";
		private const string pinIdStartComputer = "56EC38E1-7DFF-4992-9374-A31D1A10ABAB";
		private const string pinIdStopComputer = "E12FD2F3-2E9E-413f-BA40-B4F70BB1B9FA";
		private const string pinIdRestartComputer = "FBB53EF7-F169-462f-A879-977259324DE7";
		private const string pinIdWsus = "4C9C7810-82C8-4f65-8616-620396CB546C";

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private string AdxUiPath
		{
			get
			{
				// Null comes back when AdxFile is missing or empty, or when any step throws,
				// because the catch swallows everything.
				string uiPath = null;
				try
				{
					string adxFile = this.InstallContext.Parameters["AdxFile"];
					if (!string.IsNullOrEmpty(adxFile))
					{
						// The file name is joined to the directory of this assembly, so AdxFile
						// "Ui.exe" with the assembly in folder D gives D\Ui.exe. A rooted AdxFile
						// is returned unchanged by Path.Combine.
						string installPath = Path.GetDirectoryName(this.GetAssembly().Location);
						uiPath = Path.Combine(installPath, adxFile);
					}
				}
				catch
				{
				}
				return uiPath;
			}
		}
		
		#region public override void Install
		
		public override void Install(IDictionary savedState)
		{
			base.Install(savedState);

			// With no resolvable UI path nothing is registered, since every extension entry needs
			// AssemblyToExecute.
			if (!string.IsNullOrEmpty(this.AdxUiPath))
			{
				SavePinning(pinIdGpUpdate, "GpUpdate", "Get-CaltafenADComputer -Recurse | Update-CaltafenGroupPolicy");
				SavePinning(pinIdStartComputer, "Start Computer", "Get-CaltafenADComputer -Recurse | Start-CaltafenComputer");
				SavePinning(pinIdRestartComputer, "Restart Computer", "Get-CaltafenADComputer -Recurse | Restart-CaltafenComputer");
				SavePinning(pinIdStopComputer, "Shut Down Computer", "Get-CaltafenADComputer -Recurse | Stop-CaltafenComputer");
				SavePinning(pinIdWsus, "Run Windows Update", "Get-CaltafenADComputer -Recurse | Update-CaltafenWsus");
			}
		}

		private void SavePinning(string pinId, string commandName, string commandLine)
		{
			// CreateSubKey opens an existing key or creates it, so running Install again
			// overwrites the values instead of failing.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(pinningRegistryRoot))
			{
				using (RegistryKey pinningKey = key.CreateSubKey(pinId))
				{
					pinningKey.SetValue("DisplayName", commandName);
					pinningKey.SetValue("CommandLine", commandLine);
				}
			}
			SaveExtension("Computer", pinId, commandName, commandLine);
			SaveExtension("Ou", pinId, commandName, commandLine);
			SaveExtension("Domain", pinId, commandName, commandLine);
			SaveExtension("Group", pinId, commandName, commandLine);
		}


		private void SaveExtension(string extensionPoint, string pinId, string commandName, string commandLine)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(extensionsRegistryRoot + "\\" + extensionPoint))
			{
				using (RegistryKey guidKey = key.CreateSubKey(pinId))
				{
					// AdxUiPath is evaluated again on each call and re-reads the install context.
					guidKey.SetValue("AssemblyToExecute", AdxUiPath);
					guidKey.SetValue("CommandText", commandName);
					// An int passed without a kind is stored as a DWord, the same type that
					// UseArgumentFile states explicitly.
					guidKey.SetValue("Singleton", 0);
					guidKey.SetValue("SpecialTag", commandLine);
					guidKey.SetValue("UseArgumentFile", 1, RegistryValueKind.DWord);
				}
			}
		}

		#endregion // Install


		#region public override void Uninstall
		
		public override void Uninstall(IDictionary savedState)
		{
			// Removal does not depend on AdxFile, so all five commands are removed even if Install
			// skipped them.
			base.Uninstall(savedState);

			RemovePinning(pinIdGpUpdate);
			RemovePinning(pinIdStartComputer);
			RemovePinning(pinIdRestartComputer);
			RemovePinning(pinIdStopComputer);
			RemovePinning(pinIdWsus);
		}

		private static void RemovePinning(string pinId)
		{
			// OpenSubKey returns null when the key does not exist, so uninstalling where the keys
			// were never written skips that deletion.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(pinningRegistryRoot, true))
			{
				if (key != null)
				{
					RegistryWrapper.DeleteSubKeyTree(key, pinId);
				}
			}
			RemoveExtension("Computer", pinId);
			RemoveExtension("Ou", pinId);
			RemoveExtension("Domain", pinId);
			RemoveExtension("Group", pinId);
		}

		private static void RemoveExtension(string extensionPoint, string pinId)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(extensionsRegistryRoot + "\\" + extensionPoint, true))
			{
				if (key != null)
				{
					RegistryWrapper.DeleteSubKeyTree(key, pinId);
				}
			}
		}
		
		#endregion // Uninstall
	}
}
