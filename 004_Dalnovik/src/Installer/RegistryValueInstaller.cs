/*
 * Collects the registry values an assembly declares and installs or removes them. Each type marked
 * with RegistrySettingsContainerAttribute supplies a root path whose leading hive name selects the
 * hive. Each of that type's properties marked with RegistrySettingAttribute becomes one
 * RegistryValue, named after the property, typed by the property type and placed under the root
 * plus the attribute's optional subpath. Install takes every value from the install parameter of
 * the same name; uninstall and rollback restore saved values or delete them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Dalnovik.Reflection;
using Dalnovik.Settings;
using Microsoft.Win32;
using Dalnovik.Diagnostics;

namespace Dalnovik.Installer
{
    class RegistryValueInstaller:InstallerBase
    {
        private static List<RegistryValue> GetRegistryEntries(Assembly assembly)
        {
            Tracer.LogEntrance(assembly);
            List<RegistryValue> values = new List<RegistryValue>();
            foreach (Type type in assembly.GetTypes())
            {
                RegistrySettingsContainerAttribute attribute =
                    (RegistrySettingsContainerAttribute)ReflectionHelper.GetAttribute(type, typeof(RegistrySettingsContainerAttribute));
                if (attribute != null)
                {
                    string registryRoot = attribute.RegistryRoot;
                    RegistryKey hive;
                    string path;
                    // Hive names are matched as case-insensitive prefixes, and the character right
                    // after the hive name is skipped. For "HKEY_LOCAL_MACHINE\Software\App" (31
                    // characters), Substring(19, 31 - 18 - 1 = 12) gives "Software\App". A root
                    // that is exactly "HKEY_LOCAL_MACHINE" gives a length of -1 and Substring
                    // throws.
                    if (registryRoot.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.LocalMachine;
                        path = registryRoot.Substring("HKEY_LOCAL_MACHINE".Length + 1, registryRoot.Length - "HKEY_LOCAL_MACHINE".Length - 1);
                    }
                    else if (registryRoot.StartsWith("HKEY_CURRENT_USER", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.CurrentUser;
                        path = registryRoot.Substring("HKEY_CURRENT_USER".Length + 1, registryRoot.Length - "HKEY_CURRENT_USER".Length - 1);
                    }
                    else if (registryRoot.StartsWith("HKEY_CLASSES_ROOT", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.ClassesRoot;
                        path = registryRoot.Substring("HKEY_CLASSES_ROOT".Length + 1, registryRoot.Length - "HKEY_CLASSES_ROOT".Length - 1);
                    }
                    else if (registryRoot.StartsWith("HKEY_CURRENT_CONFIG", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hive = Registry.CurrentConfig;
                        path = registryRoot.Substring("HKEY_CURRENT_CONFIG".Length + 1, registryRoot.Length - "HKEY_CURRENT_CONFIG".Length - 1);
                    }
                    else
                    {
                        // Any other prefix, such as an abbreviated hive name, stops the whole scan
                        // with an exception, so no value of the assembly is installed.
                        Exception exception = new Exception(
                            string.Format("Invalid registry setting path '{0}'. The path must include the hive.", registryRoot));
                        Tracer.LogExit(exception);
                        throw exception;
                    }

                    // GetProperties returns only public properties, so a marked non-public
                    // property is not picked up.
                    foreach (PropertyInfo property in type.GetProperties())
                    {
                        RegistrySettingAttribute attribute2 = (RegistrySettingAttribute)ReflectionHelper.GetAttribute(property,
                            typeof(RegistrySettingAttribute));
                        if (attribute2 != null)
                        {
                            // A null SubPath is treated as empty, and Path.Combine then returns
                            // the root path unchanged; "Software\App" with "Config" gives
                            // "Software\App\Config".
                            string subPath = Path.Combine(path, attribute2.SubPath ?? string.Empty);
                            // The property name serves as the registry value name, the install
                            // parameter name and the savedState key.
                            string valueName = property.Name;
                            values.Add(new RegistryValue(hive, subPath, valueName, property.PropertyType, attribute2.RequiredAtInstallTime));
                        }
                    }
                }
            }
            Tracer.LogExit(values);
            return values;
        }

        public override void Install(Assembly assembly, IDictionary savedState, InstallContext installContext)
        {
            Tracer.LogEntrance(assembly, savedState, installContext);
            
            List<RegistryValue> registryEntries = GetRegistryEntries(assembly);
            foreach (RegistryValue registryValue in registryEntries)
            {
                // These checks run inside the loop, so a missing context or missing parameters
                // throws only when the assembly declares at least one value.
                if (installContext == null)
                {
                    throw new Exception(
                        string.Format("No install context supplied. Attempting to look up value for the required parameter '{0}'.",
                        registryValue.ValueName));
                }
                else if (installContext.Parameters == null)
                {
                    throw new Exception(
                        string.Format("No install parameters supplied. Attempting to look up value for the required parameter '{0}'.",
                        registryValue.ValueName));
                }
                else if (installContext.Parameters.ContainsKey(registryValue.ValueName))
                {
                    string installValue = installContext.Parameters[registryValue.ValueName];
                    registryValue.Install(installValue, savedState);
                }
                else if (registryValue.RequiredAtInstallation)
                {
                    throw new Exception(
                        string.Format("The registry value '{0}' is required at install time. The value was not supplied.",
                        registryValue.ValueName));
                }
            }

            Tracer.LogExit();
        }

        public override void Uninstall(Assembly assembly, IDictionary savedState)
        {
            Tracer.LogEntrance(assembly, savedState);
            
            List<RegistryValue> registryEntries = GetRegistryEntries(assembly);
            foreach (RegistryValue registryValue in registryEntries)
            {
                // Without a saved entry the value is deleted, and this includes optional values
                // that Install left untouched because no parameter was given.
                if (savedState != null && savedState.Contains(registryValue.ValueName))
                    registryValue.Uninstall(savedState[registryValue.ValueName]);
                else
                    registryValue.Uninstall();
            }

            Tracer.LogExit();
        }

        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            // Rollback reuses Uninstall with the same savedState, restoring or deleting every
            // declared value.
            Uninstall(assembly, savedState);
        }
    }
}
