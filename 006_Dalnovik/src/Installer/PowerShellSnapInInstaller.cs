/*
 * Reads the assembly-level PowerShellSnapInAttribute from the assembly being installed and builds
 * a PowerShellSnapIn from it together with the assembly's version, folder, full name and file
 * path. Install, Uninstall and Rollback each rebuild that snap-in from the assembly and hand the
 * registry work to it. When the assembly carries no such attribute, all three do nothing.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Reflection;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Settings;
using Microsoft.Win32;
using System.Collections;
using System.IO;

namespace Dalnovik.Installer
{/// <summary>
    /// Installer object implementing registration of a PowerShell snap-in.
    /// </summary>
    class PowerShellSnapInInstaller : InstallerBase
    {
        private static PowerShellSnapIn GetPowerShellSnapIn(Assembly assembly)
        {
            PowerShellSnapIn snapIn = null;
            PowerShellSnapInAttribute attribute = (PowerShellSnapInAttribute)ReflectionHelper.GetAttribute(assembly, typeof(PowerShellSnapInAttribute));
            // With no attribute the method returns null, and the null checks in Install and
            // Uninstall turn the whole installer into a no-op.
            if (attribute != null)
            {
                string version = assembly.GetName().Version.ToString();
                string applicationBase = Path.GetDirectoryName(assembly.Location);
                string assemblyName = assembly.FullName;
                // ModuleName is written as the full file path, not just the file name.
                string moduleName = assembly.Location;
                string name = attribute.Name;
                string powerShellVersion = attribute.PowerShellVersion;
                string vendor = attribute.Vendor;
                string description = attribute.Description;
                snapIn = new PowerShellSnapIn(version, applicationBase, assemblyName, moduleName, name, powerShellVersion, vendor, description);
            }
            return snapIn;
        }

        public override void Install(Assembly assembly, IDictionary savedState, System.Configuration.Install.InstallContext installContext)
        {
            PowerShellSnapIn snapIn = GetPowerShellSnapIn(assembly);
            if (snapIn != null)
            {
                snapIn.Install();
            }
        }

        public override void Uninstall(Assembly assembly, IDictionary savedState)
        {
            PowerShellSnapIn snapIn = GetPowerShellSnapIn(assembly);
            if (snapIn != null)
            {
                snapIn.UnInstall();
            }
        }

        /// <summary>
        /// Rollback deletes the snap-in keys under both the standard and the Wow6432Node roots,
        /// whichever of them exist, however far Install got.
        /// </summary>
        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            this.Uninstall(assembly, savedState);
        }
    }
}
