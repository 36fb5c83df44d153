/*
 * Registers or removes a PowerShell snap-in under HKEY_LOCAL_MACHINE. PowerShellSnapInAttribute
 * carries the name, description, vendor and PowerShell version declared on an assembly.
 * PowerShellSnapIn holds those together with values taken from the assembly and writes all of them
 * as string values under a key named after the snap-in. When the processor is reported as x64, the
 * same key is also written below the Wow6432Node path. Uninstall removes the snap-in key from both
 * roots, skipping any root that does not exist.
 */
using System;
using System.IO;
using Microsoft.Win32;

using Dalnovik.Diagnostics;
using Dalnovik.Settings;

namespace Dalnovik.Installer
{
    /// <summary>
    /// AllowMultiple is false, so an assembly declares at most one snap-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class PowerShellSnapInAttribute:Attribute
    {
        public PowerShellSnapInAttribute(string name, string description, string vendor, string powerShellVersion)
        {
            this.Name = name;
            this.Description = description;
            this.Vendor = vendor;
            this.PowerShellVersion = powerShellVersion;
        }
        public string Name { get; set; }
        public string Description { get; private set; }
        public string Vendor { get; private set; }
        public string PowerShellVersion { get; private set; }
    }

    class PowerShellSnapIn
    {
        /// <summary>
        /// Both roots are relative to HKEY_LOCAL_MACHINE; the second one is the 32-bit view on a
        /// 64-bit system.
        /// </summary>
        private const string powerShellSnapInRegistryRoot = @"Software\Microsoft\PowerShell\1\PowerShellSnapIns";
        private const string powerShellSnapInRegistryRoot6432 = @"Software\Wow6432Node\Microsoft\PowerShell\1\PowerShellSnapIns";

        private readonly string version;
        private readonly string applicationBase;
        private readonly string assemblyName;
        private readonly string moduleName;
        private readonly string name;
        private readonly string description;
        private readonly string powerShellVersion;
        private readonly string vendor;

        public PowerShellSnapIn(string version, string applicationBase, string assemblyName, string moduleName, string name, string powerShellVersion,
            string vendor, string description)
        {
            this.version = version;
            this.applicationBase = applicationBase;
            this.assemblyName = assemblyName;
            this.moduleName = moduleName;
            this.name = name;
            this.powerShellVersion = powerShellVersion;
            this.vendor = vendor;
            this.description = description;
        }
        public void Install()
        {
            // Path.Combine joins the parts with a backslash, so a snap-in named "Tool" is written
            // to Software\Microsoft\PowerShell\1\PowerShellSnapIns\Tool.
            RegisterPowerShellSnapIn(Path.Combine(powerShellSnapInRegistryRoot, this.name));

            // The second copy is written only when Computer.GetProcessorArchitecture reports x64.
            if (Computer.GetProcessorArchitecture() == ProcessorArchitecture.x64)
                RegisterPowerShellSnapIn(Path.Combine(powerShellSnapInRegistryRoot6432, this.name));
        }

        private void RegisterPowerShellSnapIn(string keyPath)
        {
            // The key is disposed by the using block once all seven values are written.
            using (RegistryKey key = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, keyPath))
            {
                key.SetValue("ApplicationBase", applicationBase);
                key.SetValue("AssemblyName", assemblyName);
                key.SetValue("Description", description);
                key.SetValue("ModuleName", moduleName);
                key.SetValue("PowerShellVersion", powerShellVersion);
                key.SetValue("Vendor", vendor);
                key.SetValue("Version", version);
            }
        }

        public void UnInstall()
        {
            // The root is opened for writing so that a subkey can be deleted; a null key means the
            // root is absent, and that root is skipped.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(powerShellSnapInRegistryRoot, true))
            {
                if (key != null)
                    RegistryWrapper.DeleteSubKeyTree(key, name);
            }

            // This root is tried on every system, whatever the processor, so uninstall does not
            // depend on the architecture check used by Install.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(powerShellSnapInRegistryRoot6432, true))
            {
                if (key != null)
                    RegistryWrapper.DeleteSubKeyTree(key, name);
            }
        }
    }
}
