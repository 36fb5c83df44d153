using System;
using System.IO;
using System.Reflection;
using Dalnovik.Diagnostics;
using Dalnovik.Settings;
using Microsoft.Win32;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Represents a PowerShell Snap-in.
    /// </summary>
    class PowerShellSnapIn
    {
        private readonly string version;
        private readonly string applicationBase;
        private readonly string assemblyName;
        private readonly string moduleName;
        private readonly string name; 
        private readonly string powerShellVersion; 
        private readonly string vendor; 
        private readonly string description;

        /// <summary>
        /// A path relative to HKLM. Registration goes here first, and it goes to the Wow6432Node
        /// copy below only on x64.
        /// </summary>
        private const string powerShellSnapInRegistryRoot = @"Software\Microsoft\PowerShell\1\PowerShellSnapIns";
        private const string powerShellSnapInRegistryRoot6432 = @"Software\Wow6432Node\Microsoft\PowerShell\1\PowerShellSnapIns";

        /// <summary>
        /// Creates a new instance of a PowerShellSnapIn.
        /// </summary>
        /// <param name="version">Version of the assembly hosting the snap-in.</param>
        /// <param name="applicationBase">File system path of the the assembly hosting the snap-in.</param>
        /// <param name="assemblyName">Complete name of the the file system path of the the assembly hosting the snap-in.</param>
        /// <param name="moduleName">File system path and file name of the the file system path of the the assembly hosting the snap-in.</param>
        /// <param name="name">The name of the snap-in.</param>
        /// <param name="powerShellVersion">The minimum version of PowerShell that the snap-in requires.</param>
        /// <param name="vendor">The vendor providing the snap-in.</param>
        /// <param name="description">Description of the snap-in.</param>
        public PowerShellSnapIn(string version, string applicationBase, string assemblyName, string moduleName, string name, string powerShellVersion, string vendor, string description)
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

        /// <summary>
        /// Installs the snap-in.
        /// </summary>
        public void Install()
        {
            this.RegisterPowerShellSnapIn(Path.Combine(PowerShellSnapIn.powerShellSnapInRegistryRoot, this.name));
            // On a 64-bit OS the 32-bit registry view is reached only through Wow6432Node, so both
            // views are written there.
            if (Computer.GetProcessorArchitecture() == ProcessorArchitecture.x64)
            {
                this.RegisterPowerShellSnapIn(Path.Combine(PowerShellSnapIn.powerShellSnapInRegistryRoot6432, this.name));
            }

        }

        private void RegisterPowerShellSnapIn(string keyPath)
        {
            using (RegistryKey key = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, keyPath))
            {
                key.SetValue("ApplicationBase", this.applicationBase);
                key.SetValue("AssemblyName", this.assemblyName);
                key.SetValue("Description", this.description);
                key.SetValue("ModuleName", this.moduleName);
                key.SetValue("PowerShellVersion", this.powerShellVersion);
                key.SetValue("Vendor", this.vendor);
                key.SetValue("Version", this.version);
            }
        }
        /// <summary>
        /// Uninstalls the snap-in.
        /// </summary>
        public void UnInstall()
        {
            // Both locations are cleaned on every architecture. A missing root is skipped rather
            // than treated as an error.
            using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(PowerShellSnapIn.powerShellSnapInRegistryRoot, true))
            {
                if (subkey != null)
                {
                    RegistryWrapper.DeleteSubKeyTree(subkey, this.name);
                }
            }
            using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(PowerShellSnapIn.powerShellSnapInRegistryRoot6432, true))
            {
                if (subkey != null)
                {
                    RegistryWrapper.DeleteSubKeyTree(subkey, this.name);
                }
            }
        }
    }
}
