/*
 * Registers the assembly's cmdlets in the local machine registry at install time and removes them
 * at uninstall. Both Install and Uninstall scan every type in the assembly returned by the base
 * class and act only on types that carry both GpUpdateCommandAttribute and CmdletAttribute. Each
 * such type maps to one subkey named Verb-Noun under a fixed Commands path. Install writes that
 * subkey's values, and Uninstall deletes the subkey tree, so both must derive the name the same
 * way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Dalnovik.Diagnostics;
using Dalnovik.Installer;
using Dalnovik.Reflection;
using Dalnovik.Settings;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Marking the class with RunInstaller(true) lets installer tools that honour this attribute
    /// find and run it.
    /// </summary>
    [RunInstaller(true)]
    public class CaltafenAdxCommandInstaller : CaltafenInstaller
    {
        private const string CommandsRegistryPath = @"Software\Dalnovik\Caltafen Adx\Commands";

        /// <summary>
        /// Writes one command's values into its own subkey, creating the subkey if needed, and
        /// always disposes the key, even when a write throws.
        /// </summary>
        private static void StoreCommandRegistration(string registryRoot, string commandName, string displayName, string assemblyPath, string typeName, bool supportsMultiSelect, bool supportsUsers, bool supportsCustomComputerProperties, string snapinName)
        {
            Tracer.LogEntrance(registryRoot, commandName, displayName, assemblyPath, typeName, supportsMultiSelect, supportsCustomComputerProperties, supportsUsers);
            // With the Commands root and "Update-Policy" this yields Software\Dalnovik\Caltafen
            // Adx\Commands\Update-Policy under the local machine hive.
            string key = Path.Combine(registryRoot, commandName);
            RegistryKey commandKey = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, key);

            try
            {
                commandKey.SetValue("Assembly", assemblyPath);
                commandKey.SetValue("TypeName", typeName);
                commandKey.SetValue("DisplayName", displayName);
				commandKey.SetValue("SnapIn", snapinName);
                RegistryWrapper.WriteBool(commandKey, "SupportsMultiSelect", supportsMultiSelect);
                RegistryWrapper.WriteBool(commandKey, "SupportsUsers", supportsUsers);
                RegistryWrapper.WriteBool(commandKey, "SupportsCustomComputerProperties", supportsCustomComputerProperties);
            }
            finally
            {
                // The null check guards the dispose in case the helper returned no key.
                if (commandKey != null)
                {
                    commandKey.Dispose();
                }
            }
            Tracer.LogExit();
        }

        public override void Install(IDictionary savedState)
        {
            // The base install runs first, so its work is already done if the snap-in check below
            // throws.
            base.Install(savedState);
            Tracer.LogEntrance(savedState);

            Assembly asm = base.GetAssembly();
            string assemblyPath = asm.Location;
            // Every registered command records this snap-in name, so an assembly without the
            // attribute fails the whole install.
            PowerShellSnapInAttribute snapinAttr = (PowerShellSnapInAttribute)ReflectionHelper.GetAttribute(asm, typeof(PowerShellSnapInAttribute));
            if (snapinAttr == null)
            {
                throw new InvalidOperationException("Missing PowerShell snapin attribute on assembly level.");
            }
            string snapinName = snapinAttr.Name;

            foreach (Type type in asm.GetTypes())
            {
                GpUpdateCommandAttribute commandAttr = (GpUpdateCommandAttribute)ReflectionHelper.GetAttribute(type, typeof(GpUpdateCommandAttribute));
                System.Management.Automation.CmdletAttribute cmdletAttr = (System.Management.Automation.CmdletAttribute)ReflectionHelper.GetAttribute(type, typeof(System.Management.Automation.CmdletAttribute));
                // Types that have only one of the two attributes are skipped.
                if ((commandAttr != null) && (cmdletAttr != null))
                {
                    // The invariant culture keeps the key name stable across machine locales, and
                    // Uninstall builds the same string to find the key. Two types with the same
                    // verb and noun map to the same subkey.
                    string commandName = String.Format(CultureInfo.InvariantCulture, "{0}-{1}", cmdletAttr.VerbName, cmdletAttr.NounName);
                    string typeName = type.FullName;
                    string displayName = commandAttr.DisplayName;
                    bool supportsMultiSelect = commandAttr.SupportsMultiSelect;
                    bool supportsUsers = commandAttr.SupportsUsers;
                    bool supportsCustomComputerProperties = commandAttr.SupportsAdditionalADComputerProperties;
                    StoreCommandRegistration(CommandsRegistryPath, commandName, displayName, assemblyPath, typeName, supportsMultiSelect, supportsUsers, supportsCustomComputerProperties, snapinName);
                }
            }
            Tracer.LogExit();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Tracer.LogEntrance();

            // The key is opened writable because subkeys are deleted through it. If the Commands
            // key does not exist, uninstall removes nothing.
            using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(CommandsRegistryPath, true))
            {
                if (rootKey != null)
                {
                    Assembly asm = base.GetAssembly();
                    foreach (Type type in asm.GetTypes())
                    {
                        GpUpdateCommandAttribute commandAttr = (GpUpdateCommandAttribute)ReflectionHelper.GetAttribute(type, typeof(GpUpdateCommandAttribute));
                        System.Management.Automation.CmdletAttribute cmdletAttr = (System.Management.Automation.CmdletAttribute)ReflectionHelper.GetAttribute(type, typeof(System.Management.Automation.CmdletAttribute));
                        if ((commandAttr != null) && (cmdletAttr != null))
                        {
                            string commandName = String.Format(CultureInfo.InvariantCulture, "{0}-{1}", cmdletAttr.VerbName, cmdletAttr.NounName);
                            // Only each command's subkey is removed, and the Commands key itself
                            // stays in place.
                            RegistryWrapper.DeleteSubKeyTree(rootKey, commandName);
                        }
                    }
                }
            }
            Tracer.LogExit();
        }

    }
}
