using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

using System.Management.Automation;

using Microsoft.Win32;

using Dalnovik.Diagnostics;
using Dalnovik.Reflection;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// This object manages loading the list of commands. 
    /// </summary>
    public class CommandLoader
    {
        #region member fields
        private static CommandLoader _instance;
        private readonly PowerShellHelpParser _helpParser = new PowerShellHelpParser();
        private IList<CommandDefinition> _commands;
        #endregion

        #region constructors
        /// <summary>
        /// Does nothing
        /// </summary>
        public CommandLoader()
        {
        }
        #endregion

        /// <summary>
        /// This is a singleton object to load the command definitions from the registry only once. 
        /// </summary>
        public static CommandLoader Instance
        {
            // Created on first use. The constructor is public, so other instances can still be
            // made, each with its own cache.
            get { return _instance ?? (_instance = new CommandLoader()); }
        }

        public IList<CommandDefinition> CommandDefinitions
        {
            // Read from HKLM once and cached, even when empty. Later registry changes are not seen
            // by this instance. If loading throws, _commands stays null and the next read tries
            // again.
            get { return _commands ?? (_commands = LoadCommandsFromRegistry(@"Software\Dalnovik\Caltafen Adx\Commands")); }
        }

        #region private members
        /// <summary>
        /// Given a type this will attempt to build a command name out of it by looking for the cmdlet attribute.
        /// </summary>
        /// <param name="type">type of the cmdlet</param>
        /// <returns>command name, formated with Verb-Noun or null if the attribute isn't found</returns>
        private static string GetCmdletName(ICustomAttributeProvider type)
        {
            Tracer.LogEntrance(type);

            string cmdletName = null;

            // Returns null when the type has no Cmdlet attribute.
            var cmdletAttribute = ReflectionHelper.GetAttribute(type, typeof(CmdletAttribute)) as CmdletAttribute;
            if (cmdletAttribute != null)
            {
                // Example: verb "Get" and noun "User" give "Get-User". The invariant culture keeps
                // the result the same under any user locale.
                cmdletName = string.Format(CultureInfo.InvariantCulture, @"{0}-{1}", cmdletAttribute.VerbName, cmdletAttribute.NounName);
            }

            Tracer.LogExit(cmdletName);
            return cmdletName;

        }

        /// <summary>
        /// Given a registry key, this method will read a boolean value. Boolean values are stored as DWORDS where 0 == false, and 1 == true
        /// </summary>
        /// <param name="key">The registry key to investigate</param>
        /// <param name="registryValue">the name of the registry value to read</param>
        /// <param name="defaultValue">the value to return if the registry entry doesn't exist</param>
        /// <returns>a boolean value</returns>
        private static bool ReadBool(RegistryKey key, string registryValue, Boolean defaultValue)
        {
            // The default is passed as 1 or 0, so a missing value reads as defaultValue. Any value
            // above 0 is true, so 2 also means true. A value stored as a string or QWORD fails the
            // int cast and aborts the whole load.
            var value = (int)key.GetValue(registryValue, defaultValue ? 1 : 0);
            if (value > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Each subkey of registryRoot describes one command. A missing root key gives an empty
        /// list. The command name comes from the type's Cmdlet attribute, not from the subkey name.
        /// </summary>
        private IList<CommandDefinition> LoadCommandsFromRegistry(string registryRoot)
        {
            Tracer.LogEntrance(registryRoot);

            // Create a bunch of temporary work items 
            var commands = new List<CommandDefinition>();
            // Keyed by the "Assembly" path string, so several commands in one assembly load it
            // only once. Keys compare case-sensitively, so paths that differ only in case are
            // cached separately.
            var assemblies = new Dictionary<string, Assembly>();

            try
            {
                using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(registryRoot))
                {
                    if (rootKey != null)
                    {
                        foreach (string cmdName in rootKey.GetSubKeyNames())
                        {
                            using (RegistryKey key = rootKey.OpenSubKey(cmdName))
                            {
                                // It is possible that the cmdName subkey was null only if we failed to open it for 
                                // some dumb reasons like we don't have the permission to read it, or if a
                                // anti-registry software hooked the registry APIs and modified the enumerations
                                // or caused a deadlock. We always check for null objects on the unmanaged apis,
                                // because you never know, this could happen, hence the if statement.
                                if (key != null)
                                {
                                    string assemblyName = (string)key.GetValue(@"Assembly");
                                    // A missing "Assembly" value is null, which makes the
                                    // dictionary lookup throw and aborts the load.
                                    Assembly assemblyToLoad = AddAssemblyToSnapInCache(assemblies, assemblyName);

                                    string displayName = (string)key.GetValue(@"DisplayName");
                                    string snapInAssembly = (string)key.GetValue(@"SnapIn");
                                    bool supportUsers = ReadBool(key, @"SupportsUsers", false);
                                    // Multi-select defaults to true, unlike the other flags.
                                    bool supportsMultiSelect = ReadBool(key, @"SupportsMultiSelect", true);
                                    bool supportsCustomComputerProperties = ReadBool(key, @"SupportsCustomComputerProperties", false);
                                    string cmdTypeName = (string)key.GetValue(@"TypeName");
                                    // A type that is not found makes GetType return null, and the
                                    // command is skipped without a log entry. A missing TypeName
                                    // value throws instead.
                                    Type t = assemblyToLoad.GetType(cmdTypeName);
                                    if (t != null)
                                    {
                                        // May be null when the type lacks the Cmdlet attribute;
                                        // the command is still added.
                                        string cmdName2 = GetCmdletName(t);
                                        CmdletHelpInfo helpInfo = _helpParser.GetCmdletHelpInfo(assemblyName, cmdName2);
                                        commands.Add(
                                            new CommandDefinition(
                                                t,
                                                assemblyToLoad.Location,
                                                cmdName2,
                                                displayName,
                                                supportsMultiSelect,
                                                supportUsers,
                                                supportsCustomComputerProperties,
                                                helpInfo,
                                                snapInAssembly
                                            )
                                        );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exceptionObject)
            {
                Dalnovik.Diagnostics.Tracer.Log(exceptionObject);
                // The bare throw keeps the original stack trace.
                throw;
            }

            // Case-insensitive ordinal order, with null display names first. List.Sort is not
            // stable, so commands with equal names may come out in any order.
            commands.Sort(CompareCommandDefinitionsByDisplayName);
            Tracer.LogExit(commands);
            return commands;
        }

        private static int CompareCommandDefinitionsByDisplayName(CommandDefinition command1, CommandDefinition command2)
        {
            return string.Compare(command1.DisplayName, command2.DisplayName, StringComparison.OrdinalIgnoreCase);
        }

        private static Assembly AddAssemblyToSnapInCache(IDictionary<string, Assembly> assemblies, String assemblyPath)
        {
            Tracer.LogEntrance(assemblies, assemblyPath);

            Assembly ret;
            if (assemblies.ContainsKey(assemblyPath))
            {
                ret = assemblies[assemblyPath];
            }
            else
            {
                // LoadFile requires an absolute path and throws for a relative one.
                ret = Assembly.LoadFile(assemblyPath);
                assemblies.Add(assemblyPath, ret);
            }

            Tracer.LogExit();
            return ret;
        }

        #endregion
    }
}
