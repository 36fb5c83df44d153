/*
 * Reads and writes saved commands in the registry, under the current user or the local machine
 * depending on each command's scope. Loading reads per-user entries first and machine-wide entries
 * second. Each entry is a subkey named by the command's Guid that holds its display name and
 * command line. Saving also writes extension entries under a second key: a computer entry always,
 * and domain, OU and group entries only for multi-selection commands. Deleting removes the entry
 * and all four extension keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Dalnovik.Adx.UI.PowerShellParser;
using Dalnovik.Diagnostics;
using Dalnovik.IO;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace Dalnovik.Adx.UI
{
    static class PinnedCommandManager
    {
        private const string ExtensionPointComputer = "Computer";
        private const string ExtensionPointDomain = "Domain";
        private const string ExtensionPointGroup = "Group";
        private const string ExtensionPointOu = "OU";
        private const string SettingDisplayName = "DisplayName";
        private const string SettingNameCommandLine = "CommandLine";
        /// <summary>
        /// Relative key paths, opened under whichever hive matches the command's scope.
        /// </summary>
        private const string PinnedCommandsPath = "Software\\Dalnovik\\Caltafen Adx\\PinnedCommands";
        private const string AducCommandsPath = "Software\\Dalnovik\\Caltafen Aduc Commands";

        internal static ObservableCollection<PinnedCommand> LoadPinnedCommands()
        {
            Tracer.LogEntrance();
            var result = new ObservableCollection<PinnedCommand>();
            AddPinnedCommandsFromRegistry(PinnedCommandsPath, result, false);
            AddPinnedCommandsFromRegistry(PinnedCommandsPath, result, true);
            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// A missing root key adds nothing. Only InvalidPowerShellCmdLineException is caught per
        /// entry, so an unparsable stored line is logged and skipped while later entries still
        /// load; any other exception leaves the loop.
        /// </summary>
        private static void AddPinnedCommandsFromRegistry(string registryRoot, ICollection<PinnedCommand> result, bool allUsers)
        {
            var root = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            using (RegistryKey parentKey = root.OpenSubKey(registryRoot))
            {
                if (parentKey != null)
                {
                    foreach (var subKeyName in parentKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (var currentKey = parentKey.OpenSubKey(subKeyName))
                            {
                                if (currentKey != null)
                                {
                                    // Subkey names are the command Ids written as Guid strings.
                                    var id = new Guid(subKeyName);
                                    var name = (string)currentKey.GetValue(SettingDisplayName);
                                    var commandLine = (string)currentKey.GetValue(SettingNameCommandLine);
                                    result.Add(new PinnedCommand(id, name, commandLine, allUsers));
                                }
                            }
                        }
                        catch (InvalidPowerShellCmdLineException e)
                        {
                            Tracer.Log(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Save the given PinnedCommand to the registry
        /// </summary>
        /// <param name="command">The PinnedCommand to save to the registry</param>
        internal static void SavePinnedCommand(PinnedCommand command)
        {
            SavePinnedCommand(command, PinnedCommandsPath);
        }

        /// <summary>
        /// Save the given PinnedCommand to the registry
        /// </summary>
        /// <param name="command">The PinnedCommand to save to the registry</param>
        /// <param name="registryRoot">The root where the pinned command information is stored</param>
        internal static void SavePinnedCommand(PinnedCommand command, string registryRoot)
        {
            string commandName = command.Name;
            // The stored line is the target's command line, then " | ", then the command's line.
            // For example, target X and command "Get-Thing -Count:5" give "X | Get-Thing
            // -Count:5".
            string commandLine = String.Format(CultureInfo.InvariantCulture, "{0} | {1}", command.Target.GetPowerShellCommandLine(), command.CommandInstance.PowerShellCommandLine);
            bool supportsMultipleSelection = command.CommandInstance.CommandDefinition.SupportsMultipleSelection;

            // A new command gets a fresh Guid. An edited one keeps its Id; it is removed from the
            // target hive before the write and from the other hive after it, so changing AllUsers moves it.
            bool isNew = command.IsNew;
            RegistryHive targetHive = command.AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            RegistryHive otherHive = command.AllUsers ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            if (isNew)
            {
                // Save a new PinnedCommand
                command.Id = Guid.NewGuid();
            }
            else
            {
                // Editing, delete the old pinned command from the target hive.
                DeletePinnedCommand(command.Id.ToString(), registryRoot, targetHive);
            }

            // Read after the branch so a new command uses the Guid that was just assigned.
            string id = command.Id.ToString();

            SavePinnedCommand(command, registryRoot, id, commandName, commandLine, supportsMultipleSelection);

            if (!isNew)
            {
                // This runs only after the write, so if the write throws, the copy in the other
                // hive is still there.
                DeletePinnedCommand(id, registryRoot, otherHive);
            }
        }

        

        public static void SavePinnedCommand(PinnedCommand command, string registryRoot, string id, string commandName, string commandLine,
                                      bool supportsMultipleSelection)
        { 
            // The hive comes from AllUsers. CreateSubKey opens keys that already exist, so saving
            // under an existing Id overwrites its values.
            RegistryKey root = command.AllUsers ? Registry.LocalMachine : Registry.CurrentUser;
            RegistryHive hive = command.AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            using (RegistryKey parentKey = root.CreateSubKey(registryRoot))
            {
                using (RegistryKey key = parentKey.CreateSubKey(id))
                {
                    key.SetValue(SettingDisplayName, commandName);
                    key.SetValue(SettingNameCommandLine, commandLine);
                }
            }

            // The running assembly's file location is stored as the AssemblyToExecute value of
            // each extension entry.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            string storagePath = Path.Combine(AducCommandsPath, ExtensionPointComputer);
            StoreAducExtension(storagePath, id, commandName, assemblyPath, commandLine, supportsMultipleSelection, hive);

            // Commands without multi-selection get only the computer entry. The other three
            // entries are always written with multi-selection enabled.
            if (supportsMultipleSelection)
            {
                foreach (var extensionPoint in new[] { ExtensionPointDomain, ExtensionPointOu, ExtensionPointGroup })
                {
                    storagePath = Path.Combine(AducCommandsPath, extensionPoint);
                    StoreAducExtension(storagePath, id, commandName, assemblyPath, commandLine, true, hive);
                }
            }
        }

        /// <summary>
        /// Save information about the new ADUC Extension
        /// </summary>
        internal static void StoreAducExtension(string registryRoot, string commandId, string commandName, string assemblyPath, string commandLine, bool supportsMultiSelection, RegistryHive hive)
        {
            // Singleton is written as 0 when multi-selection is supported and 1 otherwise. The
            // display name goes in CommandText and the full command line in SpecialTag.
            Tracer.LogEntrance(registryRoot, commandId, commandName, assemblyPath, commandLine, supportsMultiSelection, hive);

            // Path.Combine joins with a backslash on Windows, which is also the registry key
            // separator.
            string regPath = Path.Combine(registryRoot, commandId);
            RegistrySettings.Write(hive, regPath, "AssemblyToExecute", assemblyPath);
            RegistrySettings.Write(hive, regPath, "CommandText", commandName);
            RegistrySettings.Write(hive, regPath, "Singleton", supportsMultiSelection ? 0 : 1);
            RegistrySettings.Write(hive, regPath, "SpecialTag", commandLine);
            RegistrySettings.Write(hive, regPath, "UseArgumentFile", 1);
            RegistrySettings.Write(hive, regPath, "SeparateProcess", 1);
            Tracer.LogExit();
        }

        /// <summary>
        /// Delete the PinnedCommand from the registry
        /// </summary>
        /// <param name="command">The PinnedCommand to delete</param>
        internal static void DeletePinnedCommand(PinnedCommand command, string registryRoot)
        {
            // Deletes from both hives whatever the command's scope, since an entry may exist in
            // either.
            Guid id = command.Id;
            DeletePinnedCommand(id.ToString(), registryRoot, RegistryHive.LocalMachine);
            DeletePinnedCommand(command.Id.ToString(), registryRoot, RegistryHive.CurrentUser);
        }

        private static void DeletePinnedCommand(string command, string registryRoot, RegistryHive hive)
        {
            // The entry subkey is deleted only when the root key exists, but the four extension
            // deletions below run regardless.
            if (RegistrySettings.KeyExists(hive, registryRoot))
                RegistrySettings.DeleteKey(hive, registryRoot + "\\" + command);

            // The same base as AducCommandsPath, with the extension point and command Id filled
            // in.
            const string Path = "Software\\Dalnovik\\Caltafen Aduc Commands\\{0}\\" + "{1}";
            RegistrySettings.DeleteKey(hive, string.Format(CultureInfo.InvariantCulture, Path, ExtensionPointComputer, command));
            RegistrySettings.DeleteKey(hive, string.Format(CultureInfo.InvariantCulture, Path, ExtensionPointDomain, command));
            RegistrySettings.DeleteKey(hive, string.Format(CultureInfo.InvariantCulture, Path, ExtensionPointOu, command));
            RegistrySettings.DeleteKey(hive, string.Format(CultureInfo.InvariantCulture, Path, ExtensionPointGroup, command));
        }
    }
}
