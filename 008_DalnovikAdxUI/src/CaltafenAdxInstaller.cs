/*
 * Registers Adx as an AD UC menu command under four extension points at install and removes those
 * entries at uninstall. Install runs the base installer, takes the location of the assembly from
 * GetAssembly, writes one command key per entry in extensionPoints through StoreAducExtension,
 * then sets a Debug value under the Adx settings key. Uninstall walks the same list and path and
 * deletes only the command subkey under each point.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using Dalnovik.Diagnostics;
using Dalnovik.Settings;

namespace Dalnovik.Adx.UI
{
    [RunInstaller(true)]
    public class CaltafenAdxInstaller : Dalnovik.Installer.CaltafenInstaller
    {
        /// <summary>
        /// Install and Uninstall both loop over this list, so a point added here is registered and
        /// removed alike.
        /// </summary>
        private readonly string[] extensionPoints = new string[] { "Computer", "OU", "Domain", "Group" };
        /// <summary>
        /// Creates the AD UC menu item that calls Adx.exe
        /// </summary>
        /// <param name="registryRoot">Which extension point the command should be added to.</param>
        /// <param name="commandName">Name of the command that will appear in the AD UC menu.</param>
        /// <param name="assemblyPath">Path to the Adx.exe file so the menu item can call it.</param>
        private static void StoreAducExtension(string registryRoot, string commandName, string assemblyPath)
        {
            Tracer.LogEntrance(registryRoot,
                commandName,
                assemblyPath);

            // Gives a key such as <root>\Computer\Caltafen Remote Admin..., one command key per
            // extension point.
            string path = Path.Combine(registryRoot, commandName);
            RegistryKey serverKey = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, path);
            try
            {
                serverKey.SetValue("AssemblyToExecute", assemblyPath);
                serverKey.SetValue("CommandText", commandName);
                // Flags are written as DWORDs, while the path, text and tag are strings.
                serverKey.SetValue("Singelton", 0, RegistryValueKind.DWord);
                serverKey.SetValue("SpecialTag", "Main");
                serverKey.SetValue("UseArgumentFile", 1, RegistryValueKind.DWord);
            }
            finally
            {
                // The key is disposed in finally, so the handle is released even when a SetValue
                // call throws.
                if (serverKey != null)
                {
                    ((IDisposable)serverKey).Dispose();
                }
            }

            Tracer.LogExit();
        }

        public override void Install(IDictionary savedState)
        {
            Tracer.LogEntrance(savedState);
            // The base installer runs first, before any registry keys are written.
            base.Install(savedState);
            var installAssembly = GetAssembly();
            // The menu command points at the file location of the assembly returned by
            // GetAssembly.
            string filePath = installAssembly.Location;

            // Store information for the snapin
            foreach (var extensionPoint in extensionPoints)
            {
                StoreAducExtension(Path.Combine("Software\\Dalnovik\\Caltafen Aduc Commands", extensionPoint),
                    "Caltafen Remote Admin...", filePath);
            }

            // Runs once, after all extension points have been written.
            AddAdditionalRegistryKeys();
            Tracer.LogExit();
        }

        private static void AddAdditionalRegistryKeys()
        {
            Tracer.LogEntrance();
            using (RegistryKey adx = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, @"Software\Dalnovik\Caltafen Adx"))
            {
                // Install always writes Debug as 0, so any earlier value is overwritten.
                adx.SetValue("Debug", 0, RegistryValueKind.DWord);
            }


            Tracer.LogExit();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            Tracer.LogEntrance(savedState);

            foreach (var extensionPoint in extensionPoints)
            {
                // Uninstall extensions
                using (RegistryKey extensionKey =
                    Registry.LocalMachine.OpenSubKey(Path.Combine(@"Software\Dalnovik\Caltafen Aduc Commands", extensionPoint),
                    true))
                {
                    // OpenSubKey gives null when the extension point key is absent, and that point
                    // is then skipped.
                    if (extensionKey != null)
                    {
                        // Only the command subkey is removed; the extension point key itself
                        // stays.
                        RegistryWrapper.DeleteSubKeyTree(extensionKey, "Caltafen Remote Admin...");
                    }
                }
            }

            Tracer.LogExit();
        }
    }
}
