// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): finds a snap-in where the
// project's installer (004 Installer/PowerShellSnapIn.cs) registers it,
// HKLM\Software\Microsoft\PowerShell\1\PowerShellSnapIns\<Name> with AssemblyName, ModuleName and ApplicationBase,
// loads its assembly and lists its cmdlets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace System.Management.Automation
{
    /// <summary>
    /// Reads snap-in registrations and loads their cmdlet classes.
    /// </summary>
    internal static class SnapInLoader
    {
        private const string SnapInsKey = @"Software\Microsoft\PowerShell\1\PowerShellSnapIns";

        /// <summary>
        /// The public cmdlet classes of the registered snap-in; the name is matched ignoring case.
        /// Throws PSSnapInException when it is not registered or its assembly does not load.
        /// </summary>
        public static IEnumerable<Type> LoadCmdletTypes(string name)
        {
            string assemblyName;
            string moduleName;
            string applicationBase;
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(SnapInsKey))
            {
                string keyName = root == null ? null : root.GetSubKeyNames().FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (keyName == null)
                {
                    throw new PSSnapInException("The snap-in \"" + name + "\" is not installed on this computer.", null);
                }

                using (RegistryKey key = root.OpenSubKey(keyName))
                {
                    assemblyName = (string)key.GetValue("AssemblyName");
                    moduleName = (string)key.GetValue("ModuleName");
                    applicationBase = (string)key.GetValue("ApplicationBase");
                }
            }

            Assembly assembly;
            try
            {
                if (string.IsNullOrEmpty(moduleName))
                {
                    moduleName = Path.Combine(applicationBase ?? string.Empty, new AssemblyName(assemblyName).Name + ".dll");
                }

                assembly = Load(assemblyName, moduleName);
            }
            catch (Exception e)
            {
                throw new PSSnapInException("Cannot load the snap-in \"" + name + "\": " + e.Message, e);
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need assemblies missing here are left out; the cmdlets still load.
                types = e.Types.Where(t => t != null).ToArray();
            }

            return types.Where(t => t.IsPublic && !t.IsAbstract && typeof(Cmdlet).IsAssignableFrom(t) && t.IsDefined(typeof(CmdletAttribute), false)).ToList();
        }

        /// <summary>
        /// An assembly already loaded under that name is used as it is, so a snap-in shares its
        /// types with the host that references it; else the registered file, else the name.
        /// </summary>
        private static Assembly Load(string assemblyName, string moduleName)
        {
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == assemblyName);
            if (loaded != null)
            {
                return loaded;
            }

            return File.Exists(moduleName) ? Assembly.LoadFrom(moduleName) : Assembly.Load(assemblyName);
        }
    }
}
