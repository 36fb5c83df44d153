/*
 * Writes and removes the registry entries that let COM clients create a .NET class through its
 * ProgID and CLSID. Each instance holds one class's names and assembly data. Install(IDictionary,
 * InstallContext) writes the full key set into the default classes root and, on x64 machines,
 * writes it again under HKLM\SOFTWARE\Wow6432Node\Classes. Uninstall() deletes the same two trees
 * from the same places. Key paths are built with Path.Combine, so on Windows they join with
 * backslashes: "CLSID" and "{G}" give "CLSID\{G}".
 */
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using Dalnovik.Diagnostics;
using Dalnovik.Settings;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Describes one COM-visible class. Every field is set once by the constructor and is only read
    /// by the install and uninstall methods.
    /// </summary>
    class ComComponent
    {
        #region Fields

        const string clsid = @"CLSID";
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; this is the classes root that 32-bit processes read on
        /// 64-bit Windows.
        /// </summary>
        const string ClassesRoot6432 = @"SOFTWARE\Wow6432Node\Classes";

        readonly string assemblyFullName;
        readonly string assemblyFullPath;
        /// <summary>
        /// May be null, in which case no Implemented Categories key is written.
        /// </summary>
        readonly List<string> categories;
        readonly string componentGuid;
        readonly string componentName;
        readonly string componentVersion;
        readonly string runtimeVersion;

        #endregion

        #region Methods

        internal ComComponent(string componentName, string componentGuid, string assemblyFullName, string assemblyFullPath, string runtimeVersion, string componentVersion, List<string> categories)
        {
            this.componentName = componentName;
            this.componentGuid = componentGuid;
            this.assemblyFullName = assemblyFullName;
            this.assemblyFullPath = assemblyFullPath;
            this.runtimeVersion = runtimeVersion;
            this.componentVersion = componentVersion;
            this.categories = categories;
        }


        /// <summary>
        /// The default view is written first and the log line follows it. The second pass runs only
        /// when the processor architecture reports X64, so other machines get a single set of keys.
        /// </summary>
        internal void Install(IDictionary state, InstallContext context)
        {
            // Register to the default registry view
            Install(state, Registry.ClassesRoot);

            context.LogMessage(@"Registering Installing to HKEY_LOCAL_MACHINE\SOFTWARE\Classes");

            if (Dalnovik.Diagnostics.Computer.GetProcessorArchitecture() == ProcessorArchitecture.X64)
            {
                // Register to the Wow6432Node registry view
                context.LogMessage(@"Registering Installing to HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Classes");

                // The Wow6432Node key is closed by the using block as soon as the second pass
                // ends.
                using (RegistryKey classesRoot6432 = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, ClassesRoot6432))
                {
                    Install(state, classesRoot6432);
                }
            }
        }


        /// <summary>
        /// For a class named "A.B" with GUID "{G}" under root R, this writes R\A.B (default "A.B"),
        /// R\A.B\CLSID (default "{G}") and R\CLSID\{G} (default "A.B"), plus the InprocServer32,
        /// version and ProgID subkeys below it. The ProgID and the CLSID therefore each lead to the
        /// other.
        /// </summary>
        internal void Install(IDictionary savedState, RegistryKey clsIdRoot)
        {
            // HKCR\TestCOM.JQuery
            using (RegistryKey keyClass = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, this.componentName))
            {
                keyClass.SetValue(null, this.componentName);
            }

            // HKCR\TestCOM.JQuery\CLSID
            using (RegistryKey keyClass = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, Path.Combine(this.componentName, clsid)))
            {
                keyClass.SetValue(null, this.componentGuid);
            }

            // HKCR\CLSID\{3A6DAD98-259C-4eeb-B479-E825988E07D9}
            string keyCLSIDId = Path.Combine(clsid, this.componentGuid);
            using (RegistryKey keyCS = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, keyCLSIDId))
            {
                keyCS.SetValue(null, this.componentName);
            }

            // Create path containing InprocServer32
            string keyCS_Server32 = Path.Combine(keyCLSIDId, "InprocServer32");

            // HKCR\CLSID\{3A6DAD98-259C-4eeb-B479-E825988E07D9}\InprocServer32
            using (RegistryKey keyCS_Imp = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, keyCS_Server32))
            {
                // The default value names the .NET runtime's COM shim. The Assembly, Class,
                // CodeBase and RuntimeVersion values below tell it which assembly and type to
                // load.
                keyCS_Imp.SetValue(null, "mscoree.dll"); //this subkey uses the standard Value, so we set with NULL
                keyCS_Imp.SetValue("ThreadingModel", "Both");
                keyCS_Imp.SetValue("Assembly", this.assemblyFullName);
                keyCS_Imp.SetValue("Class", this.componentName);
                keyCS_Imp.SetValue("CodeBase", this.assemblyFullPath);
                keyCS_Imp.SetValue("RuntimeVersion", this.runtimeVersion);
            }

            // Create path containing assembly version
            string keyCS_Server32_Ver = Path.Combine(keyCS_Server32, this.componentVersion);

            // HKCR\CLSID\{3A6DAD98-259C-4eeb-B479-E825988E07D9}\InprocServer32\1.0.2297.29579
            using (RegistryKey keyCS_Assembly = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, keyCS_Server32_Ver))
            {
                // Repeats the same four values under a subkey named by componentVersion, so each
                // registered version has its own entry beside the top-level values.
                keyCS_Assembly.SetValue("Assembly", this.assemblyFullName);
                keyCS_Assembly.SetValue("Class", this.componentName);
                keyCS_Assembly.SetValue("CodeBase", this.assemblyFullPath);
                keyCS_Assembly.SetValue("RuntimeVersion", this.runtimeVersion);
            }

            // HKCR\CLSID\{3A6DAD98-259C-4eeb-B479-E825988E07D9}\ProgID
            using (RegistryKey keyCS_ProgId = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, Path.Combine(keyCLSIDId, "ProgID")))
            {
                keyCS_ProgId.SetValue(null, this.componentName);
            }

            // An empty list still creates the Implemented Categories key, only without subkeys.
            if (this.categories != null)
            {
                // Create path containing implemented category
                // Not using RegistryWrapper.CreateOrOpenSubKey() because it does not support '\' in the key name
                using (RegistryKey implementedCategory = clsIdRoot.CreateSubKey(Path.Combine(keyCLSIDId, "Implemented Categories")))
                {
                    // HKCR\CLSID\{3A6DAD98-259C-4eeb-B479-E825988E07D9}\Implemented Categories\{7dd95802-9882-11cf-9fa9-00aa006c42c4}
                    foreach (string category in this.categories)
                    {
                        // A category is recorded only by the existence of an empty subkey named
                        // with its string, so the key is closed at once without setting any
                        // values.
                        RegistryKey CategoryGuid = RegistryWrapper.CreateOrOpenSubKey(implementedCategory, category);
                        CategoryGuid.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Mirrors Install(IDictionary, InstallContext): it clears the default view first, then
        /// clears the Wow6432Node view only on X64.
        /// </summary>
        internal void Uninstall()
        {
            // Remove keys from the default registry view
            Uninstall(Registry.ClassesRoot);

            // Remove keys from the Wow6432Node registry view
            if (Dalnovik.Diagnostics.Computer.GetProcessorArchitecture() == ProcessorArchitecture.X64)
            {
                using (RegistryKey classesRoot6432 = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, ClassesRoot6432))
                {
                    Uninstall(classesRoot6432);
                }
            }
        }


        // Removes registry keys
        void Uninstall(RegistryKey root)
        {
            // HKCR\TestCOM.JQuery
            RegistryWrapper.DeleteSubKeyTree(root, this.componentName);

            // HKCR\CLSID\{23ADF8C6-E1C5-4F24-BA9D-91BDE20E7835}
            using (RegistryKey regkeyCLSID = root.OpenSubKey(clsid, true))
            {
                // OpenSubKey returns null when there is no CLSID key, and in that case removal of
                // the GUID entry is skipped. The ProgID tree above is removed without such a
                // check.
                if (regkeyCLSID != null)
                {
                    RegistryWrapper.DeleteSubKeyTree(regkeyCLSID, this.componentGuid);
                }
            }
        }

        #endregion
    }
}
