/*
 * Holds the registry layout for one COM-visible .NET class, plus the attribute that tags classes
 * with component categories. ComComponent.Install writes a ProgId key and a CLSID key tree under
 * HKEY_CLASSES_ROOT, and on x64 machines repeats the same tree under the Wow6432Node classes root.
 * Uninstall deletes both trees from those same roots. The InprocServer32 entries point COM at
 * mscoree.dll, which is given the assembly and class through the Assembly, Class and CodeBase
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Dalnovik.Diagnostics;
using Dalnovik.Settings;


namespace Dalnovik.Installer
{
    class ComComponent
    {
        const string Clsid = "CLSID";
        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE and is the 32-bit view of the classes root
        /// on a 64-bit machine.
        /// </summary>
        const string ClassesRoot6432 = @"SOFTWARE\Wow6432Node\Classes";

        readonly string _componentName;
        readonly string _componentGuid;
        readonly string _assemblyFullName;
        readonly string _assemblyFullPath;
        readonly string _runtimeVersion;
        readonly string _componentVersion;
        /// <summary>
        /// Holds braced category GUIDs. A null list skips Implemented Categories entirely, while an
        /// empty list still creates that key with no children.
        /// </summary>
        readonly List<string> _categories;

        internal ComComponent(string componentName, string componentGuid, string assemblyFullName,
                              string assemblyFullPath, string runtimeVersion, string componentVersion, List<string> categories)
        {
            _componentName = componentName;
            _componentGuid = componentGuid;
            _assemblyFullName = assemblyFullName;
            _assemblyFullPath = assemblyFullPath;
            _runtimeVersion = runtimeVersion;
            _componentVersion = componentVersion;
            _categories = categories;
        }

        /// <summary>
        /// The classes root is written first and then, on x64, the Wow6432Node copy. The
        /// Wow6432Node key is disposed once its copy is written.
        /// </summary>
        internal void Install(IDictionary state, InstallContext context)
        {
            Install(state, Registry.ClassesRoot);
            context.LogMessage( "Registering Installing to HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes");
            if (Computer.GetProcessorArchitecture() == ProcessorArchitecture.x64)
            {
                context.LogMessage( "Registering Installing to HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Classes");

                using (RegistryKey subKey = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, ClassesRoot6432))
                {
                    Install(state, subKey);
                }
            }
        }

        /// <summary>
        /// A null name sets the key's default value, which is logged as "(Default)".
        /// </summary>
        static void WriteRegValue(RegistryKey key, string keyName, object keyValue)
        {
            Tracer.Log("Writing to '{0}': '{1}'='{2}'", key.Name, keyName ?? "(Default)", keyValue);
            key.SetValue(keyName, keyValue);
        }

        internal void Install(IDictionary savedState, RegistryKey clsIdRoot)
        {
            Tracer.LogEntrance(clsIdRoot);

            using (RegistryKey subkey = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, _componentName))
            {
                Tracer.Log("Writing component name");
                WriteRegValue(subkey, null, _componentName);
            }

            using (RegistryKey subkey = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, Path.Combine(_componentName, Clsid)))
            {
                Tracer.Log("Writing ClsId");
                WriteRegValue(subkey, null, _componentGuid);
            }

            string rootPath = Path.Combine(Clsid, _componentGuid);
            using (RegistryKey subkey = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, rootPath))
            {
                Tracer.Log("Writing component guid");
                WriteRegValue(subkey, null, _componentName);
            }

            string inProcServerPath = Path.Combine(rootPath, "InprocServer32");
            using (RegistryKey subkey = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, inProcServerPath))
            {
                Tracer.Log("Writing to InprocServer32");
                WriteRegValue(subkey, null, "mscoree.dll");
                WriteRegValue(subkey, "ThreadingModel", "Both");
                WriteRegValue(subkey, "Assembly", _assemblyFullName);
                WriteRegValue(subkey, "Class", _componentName);
                WriteRegValue(subkey, "CodeBase", _assemblyFullPath);
                WriteRegValue(subkey, "RuntimeVersion", _runtimeVersion);
            }

            // The version subkey repeats the Assembly, Class, CodeBase and RuntimeVersion values,
            // but not the default value or ThreadingModel.
            string versionPath = Path.Combine(inProcServerPath, _componentVersion);
            using (RegistryKey subkey = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, versionPath))
            {
                Tracer.Log("Writing to version specific InprocServer32");
                WriteRegValue(subkey, "Assembly", _assemblyFullName);
                WriteRegValue(subkey, "Class", _componentName);
                WriteRegValue(subkey, "CodeBase", _assemblyFullPath);
                WriteRegValue(subkey, "RuntimeVersion", _runtimeVersion);
            }

            using (RegistryKey subKey = RegistryWrapper.CreateOrOpenSubKey(clsIdRoot, Path.Combine(rootPath, "ProgID")))
            {
                Tracer.Log("Writing ProgId");
                WriteRegValue(subKey, null, _componentName);
            }

            Tracer.Log("Writing Implemented categories");

            if (_categories != null)
            {
                // Category keys are created under Implemented Categories directly under the
                // CLSID key; each category is an empty key named by its braced
                // GUID.
                using (RegistryKey implementedCategoriesKey = clsIdRoot.CreateSubKey(Path.Combine(rootPath, @"Implemented Categories")))
                {
                    foreach (string category in _categories)
                    {
                        // Only the key's existence marks the category, so it is closed as soon as
                        // it is created.
                        RegistryKey categoryKey = RegistryWrapper.CreateOrOpenSubKey(implementedCategoriesKey, category);
                        categoryKey.Close();
                    }
                }
            }

            Tracer.LogExit();
        }

        internal void Uninstall()
        {
            Uninstall(Registry.ClassesRoot);
            if (Computer.GetProcessorArchitecture() == ProcessorArchitecture.x64)
            {
                // On x64 the Wow6432Node classes key is created if it is absent, and then the
                // removal runs against it.
                using (RegistryKey subKey = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, ClassesRoot6432))
                {
                    Uninstall(subKey);
                }
            }
        }

        /// <summary>
        /// Deleting CLSID\{guid} also removes its InprocServer32, ProgID and Implemented Categories
        /// subkeys. If the root has no CLSID key, that step is skipped.
        /// </summary>
        void Uninstall(RegistryKey root)
        {
            RegistryWrapper.DeleteSubKeyTree(root, _componentName);

            using (RegistryKey subKey = root.OpenSubKey(Clsid, true))
            {
                if (subKey != null)
                {
                    RegistryWrapper.DeleteSubKeyTree(subKey, _componentGuid);
                }
            }
        }
    }

    /// <summary>
    /// AllowMultiple lets a class carry several categories, and GetComponents collects all of them
    /// from the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true)]
    public class ComComponentCategoryAttribute : Attribute
    {
        /// <summary>
        /// new Guid throws FormatException on text that is not a GUID, so a bad value fails when
        /// the attribute is read. Any accepted spelling, such as 32 bare hex digits, is stored in
        /// the braced, hyphenated, lower-case form.
        /// </summary>
        public ComComponentCategoryAttribute(string guid)
        {
            Guid guidValue = new Guid(guid);
            Guid = guidValue.ToString("B"); // always in {BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB} format
        }

        public string Guid { get; private set; }
    }
}
