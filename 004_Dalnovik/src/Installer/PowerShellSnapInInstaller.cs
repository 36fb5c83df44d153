/*
 * Connects snap-in registration to the installer phases. It builds a PowerShellSnapIn from the
 * assembly's PowerShellSnapInAttribute together with the assembly's own version, location and full
 * name, then installs or removes it. An assembly without the attribute is left untouched in every
 * phase, and rollback does exactly what uninstall does.
 */
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

using Dalnovik.Reflection;
using Dalnovik.Settings;

namespace Dalnovik.Installer
{
    class PowerShellSnapInInstaller:InstallerBase
    {
        private static PowerShellSnapIn GetPowerShellSnapIn(Assembly assembly)
        {
            PowerShellSnapIn snapIn = null;
            // A null attribute makes this method return null, which callers treat as nothing to
            // register.
            PowerShellSnapInAttribute attribute = (PowerShellSnapInAttribute)ReflectionHelper.GetAttribute(assembly, typeof(PowerShellSnapInAttribute));
            if (attribute != null)
            {
                string version = assembly.GetName().Version.ToString();
                // ApplicationBase is the folder of the assembly, while ModuleName is its full file
                // path; for dir\Tool.dll these are dir and dir\Tool.dll.
                string applicationBase = System.IO.Path.GetDirectoryName(assembly.Location);
                string assemblyName = assembly.FullName;
                string moduleName = assembly.Location;
                string name = attribute.Name;
                string powerShellVersion = attribute.PowerShellVersion;
                string vendor = attribute.Vendor;
                string description = attribute.Description;
                snapIn = new PowerShellSnapIn(version, applicationBase, assemblyName, moduleName, name, powerShellVersion, vendor,
                    description);
            }
            return snapIn;
        }

        public override void Install(Assembly assembly, IDictionary savedState, InstallContext installContext)
        {
            PowerShellSnapIn snapIn = GetPowerShellSnapIn(assembly);
            if (snapIn != null)
                snapIn.Install();
        }

        public override void Uninstall(Assembly assembly, IDictionary savedState)
        {
            PowerShellSnapIn snapIn = GetPowerShellSnapIn(assembly);
            if (snapIn != null)
                snapIn.UnInstall();
        }

        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            // Rollback ignores savedState and removes the snap-in keys outright.
            Uninstall(assembly, savedState);
        }
    }
}
