/*
 * Finds every type in the installed assembly that is marked with
 * RegistrySettingsContainerAttribute. It splits that type's RegistryRoot into a hive and a path
 * inside it, and turns each property marked with RegistrySettingAttribute into a RegistryValue
 * named after the property. Install takes each value from the install parameters under that
 * property name, and it throws when a required one is missing. Uninstall and Rollback put back any
 * previous value kept in savedState, or delete the value.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Logic.Localization;
using Dalnovik.Settings;
using System.Collections;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Installer object implementing registry installation and updating operations.
    /// </summary>
    class RegistryValueInstaller : InstallerBase
    {
        private static List<RegistryValue> GetRegistryEntries(Assembly assembly)
        {
            Tracer.LogEntrance(assembly);
            List<RegistryValue> ret = new List<RegistryValue>();
            foreach (Type type in assembly.GetTypes())
            {
                RegistrySettingsContainerAttribute attribute = (RegistrySettingsContainerAttribute)ReflectionHelper.GetAttribute(type, typeof(RegistrySettingsContainerAttribute));
                if (attribute != null)
                {
                    string path = attribute.RegistryRoot;
                    RegistryKey hive = Registry.LocalMachine;
                    string tail;
                    // Hive names are matched without regard to case, and the root must go on past
                    // the hive name. For example, "HKEY_LOCAL_MACHINE\Software\X" has an
                    // 18-character prefix, so Substring starts at 19 and gives "Software\X",
                    // skipping the separator.
                    if (path.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.LocalMachine;
                        tail = path.Substring("HKEY_LOCAL_MACHINE".Length + 1, path.Length - "HKEY_LOCAL_MACHINE".Length - 1);
                    }
                    else if (path.StartsWith("HKEY_CURRENT_USER", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.CurrentUser;
                        tail = path.Substring("HKEY_CURRENT_USER".Length + 1, path.Length - "HKEY_CURRENT_USER".Length - 1);
                    }
                    else if (path.StartsWith("HKEY_CLASSES_ROOT", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.ClassesRoot;
                        tail = path.Substring("HKEY_CLASSES_ROOT".Length + 1, path.Length - "HKEY_CLASSES_ROOT".Length - 1);
                    }
                    else if (path.StartsWith("HKEY_CURRENT_CONFIG", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.CurrentConfig;
                        tail = path.Substring("HKEY_CURRENT_CONFIG".Length + 1, path.Length - "HKEY_CURRENT_CONFIG".Length - 1);
                    }
                    else
                    {
                        // Any other prefix, such as a short form like "HKLM\...", throws. Entries
                        // from other containers are then not collected either.
                        Exception ex = new Exception(String.Format("Invalid registry setting path '{0}'. The path must include the hive.", path));
                        Tracer.LogExit(ex);
                        throw ex;
                    }
                    PropertyInfo[] properties = type.GetProperties();
                    foreach (PropertyInfo property in properties)
                    {
                        RegistrySettingAttribute regAttribute = (RegistrySettingAttribute)ReflectionHelper.GetAttribute(property, typeof(RegistrySettingAttribute));
                        if (regAttribute != null)
                        {
                            // A null SubPath leaves the container's path alone. Otherwise a tail
                            // of "Software\X" and a SubPath of "Y" give "Software\X\Y".
                            string subPath = Path.Combine(tail, regAttribute.SubPath ?? string.Empty);
                            // The property name is also the install-parameter key and the
                            // savedState key. Two containers with the same property name therefore
                            // share one savedState slot.
                            string valueName = property.Name;
                            // The property's type becomes the data type, and RegistryValue writes
                            // a value only for int or string types.
                            ret.Add(new RegistryValue(hive, subPath, valueName, property.PropertyType, regAttribute.RequiredAtInstallTime));

                        }
                    }
                }
            }
            Tracer.LogExit(ret);
            return ret;
        }

        public override void Install(Assembly assembly, IDictionary savedState, InstallContext installContext)
        {
            Tracer.LogEntrance(assembly, savedState, installContext);
            List<RegistryValue> registryEntries = GetRegistryEntries(assembly);
            foreach (RegistryValue entry in registryEntries)
            {
                // These checks sit inside the loop, so a missing context or missing parameters
                // only throw when at least one registry entry exists.
                if (installContext == null)
                {
                    throw new Exception(String.Format("No install context supplied. Attempting to look up value for the required parameter '{0}'.", entry.ValueName));
                }
                if (installContext.Parameters == null)
                {
                    throw new Exception(String.Format("No install parameters supplied. Attempting to look up value for the required parameter '{0}'.", entry.ValueName));
                }
                // InstallContext.Parameters is a StringDictionary, so this lookup ignores case.
                if (installContext.Parameters.ContainsKey(entry.ValueName))
                {
                    string value = installContext.Parameters[entry.ValueName];
                    // RegistryValue.Install stores any existing value in savedState before it
                    // writes, which lets Uninstall restore it later.
                    entry.Install(value, savedState);
                }
                else if (entry.RequiredAtInstallation)
                {
                    // When this throws, the entries handled before it have already been written.
                    // Rollback later undoes them through Uninstall.
                    throw new Exception(String.Format("The registry value '{0}' is required at install time. The value was not supplied.", entry.ValueName));
                }
            }
            Tracer.LogExit();
        }

        public override void Uninstall(Assembly assembly, System.Collections.IDictionary savedState)
        {
            Tracer.LogEntrance(assembly, savedState);
            List<RegistryValue> registryEntries = GetRegistryEntries(assembly);
            foreach (RegistryValue entry in registryEntries)
            {
                if (savedState != null && savedState.Contains(entry.ValueName))
                {
                    entry.Uninstall(savedState[entry.ValueName]);
                }
                else
                {
                    // No saved value means the setting did not exist before installation, so it is
                    // deleted rather than restored.
                    entry.Uninstall();
                }
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Rollback restores or deletes exactly as Uninstall does, using whatever Install managed
        /// to record in savedState.
        /// </summary>
        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            this.Uninstall(assembly, savedState);
        }
    }
}
