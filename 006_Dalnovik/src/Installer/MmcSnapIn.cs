using System;
using System.Collections.Generic;
using System.IO;
using Dalnovik.Settings;
using Microsoft.Win32;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Represents an MMC snap-in, stand-alone or extension.
    /// Known limitation, does not permit specifying NodeTypes for snap-in extension like this:
    /// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MMC\NodeTypes\{4aa2530f-3aea-4d52-88ce-7a973d3b9f37}\Extensions\NameSpace\WindowsFailOverClustering
    /// </summary>
    class MmcSnapIn
    {
        private readonly string applicationBase;
        private readonly string assemblyName;
        private readonly string moduleName;
        private readonly string runtimeVersion;
        private readonly string type;
        private readonly string id;
        private readonly string nameString;
        private readonly string provider;
        private readonly MmcSnapInType snapInType;
        private readonly IEnumerable<string> extendedNodes;
        /// <summary>
        /// Each extended node gets its registration under NodeTypes\{node}\Extensions\{snapInType},
        /// with the snap-in id as the value name.
        /// </summary>
        private const string nodeTypesRegistryRoot = @"SOFTWARE\Microsoft\MMC\NodeTypes\";

        /// <summary>
        /// Each snap-in gets its own subkey here, named by id. For attribute-built snap-ins the id
        /// has the form "FX:{guid}".
        /// </summary>
        private const string snapInsRegistryRoot = @"SOFTWARE\Microsoft\MMC\SnapIns\";

        /// <summary>
        /// Written as FxVersion on every snap-in key. It is a fixed string, not the runtime version
        /// of the assembly.
        /// </summary>
        private const string mmcVersion = "3.0.0.0";
        /// <summary>
        /// Creates a new MmcSnapIn instance.
        /// </summary>
        /// <param name="applicationBase">The root folder of the assembly.</param>
        /// <param name="assemblyName">Specific name of the assembly.</param>
        /// <param name="moduleName">Name and extension of the file containing the assembly.</param>
        /// <param name="runtimeVersion">The version of the assembly library this snap-in was created with.</param>
        /// <param name="type">Fully qualified name of the main MMC class.</param>
        /// <param name="id">Unique identifier of this snap-in.</param>
        /// <param name="nameString">The name of the snap-in as it will shown in the 'Add Remove snap-in' dialog.</param>
        /// <param name="provider">The company name.</param>
        /// <param name="snapInType">This might be a stand-alone snap-in or an extension.</param>
        /// <param name="extendedNodes">If this a snap-in extension, what snap-ins are extended.</param>
        public MmcSnapIn(string applicationBase, string assemblyName, string moduleName, string runtimeVersion, string type, string id, string nameString, string provider, MmcSnapInType snapInType, IEnumerable<string> extendedNodes)
        {
            this.applicationBase = applicationBase;
            this.assemblyName = assemblyName;
            this.moduleName = moduleName;
            this.runtimeVersion = runtimeVersion;
            this.type = type;
            this.id = id;
            this.nameString = nameString;
            this.provider = provider;
            this.snapInType = snapInType;
            this.extendedNodes = extendedNodes;
        }

        /// <summary>
        /// Installs the snap-in.
        /// </summary>
        public void Install()
        {
            // Values are overwritten in place and nothing is saved first. Uninstall deletes the
            // whole key, so values that existed before install are not restored.
            using (RegistryKey snapInKey = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, Path.Combine(snapInsRegistryRoot, id)))
            {
                snapInKey.SetValue("ApplicationBase", applicationBase);
                snapInKey.SetValue("AssemblyName", assemblyName);
                snapInKey.SetValue("ModuleName", moduleName);
                snapInKey.SetValue("RuntimeVersion", runtimeVersion);
                snapInKey.SetValue("Type", type);
                snapInKey.SetValue("NameString", nameString);
                snapInKey.SetValue("Provider", provider);
                snapInKey.SetValue("FxVersion", mmcVersion);
                switch (snapInType)
                {
                    case MmcSnapInType.Standalone:
                        // A standalone snap-in is marked only by an empty "Standalone" subkey; the
                        // using block just closes the new key.
                        using (RegistryKey key = RegistryWrapper.CreateOrOpenSubKey(snapInKey, "Standalone")) { }
                        break;
                    default:
                        using (RegistryKey key = RegistryWrapper.CreateOrOpenSubKey(snapInKey, "Extension"))
                        {
                            // Every non-standalone type writes its enum name, such as "Namespace",
                            // as the default value. A combined flag value would write a
                            // comma-separated name, and the same string then forms the NodeTypes
                            // path segment.
                            key.SetValue(null, snapInType.ToString());
                        }
                        break;
                }
            }
            // Standalone snap-ins skip this even when extended nodes are given. A null list,
            // meaning no ExtendedNodes on the attribute, writes nothing.
            if (snapInType != MmcSnapInType.Standalone && extendedNodes != null)
            {
                foreach (string extendNode in extendedNodes)
                {
                    // Path.Combine joins with a backslash. Node strings are used as written, so
                    // any spaces left after the comma split stay in the key name.
                    string subkeyPath = Path.Combine(nodeTypesRegistryRoot, extendNode);
                    subkeyPath = Path.Combine(subkeyPath, "Extensions");
                    subkeyPath = Path.Combine(subkeyPath, snapInType.ToString());
                    using (RegistryKey subkey = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, subkeyPath))
                    {
                        // The data is empty; only the id as value name matters.
                        subkey.SetValue(id, String.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Uninstalls the snap-in.
        /// </summary>
        public void Uninstall()
        {
            // If the SnapIns root is missing there is nothing to delete, so uninstall does not
            // fail on a machine that never had the snap-in.
            using (RegistryKey snapInsRoot = Registry.LocalMachine.OpenSubKey(snapInsRegistryRoot, true))
            {
                if (snapInsRoot != null)
                {
                    RegistryWrapper.DeleteSubKeyTree(snapInsRoot, id);
                }
            }
            // This must rebuild the exact paths used by Install. Type and node changes between
            // install and uninstall would leave entries behind.
            if (snapInType != MmcSnapInType.Standalone && extendedNodes != null)
            {
                foreach (string extendNode in extendedNodes)
                {
                    string subkeyPath = Path.Combine(nodeTypesRegistryRoot, extendNode);
                    subkeyPath = Path.Combine(subkeyPath, "Extensions");
                    subkeyPath = Path.Combine(subkeyPath, snapInType.ToString());
                    using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(subkeyPath, true))
                    {
                        if (subkey != null)
                        {
                            // The false argument means a value already gone does not throw. The
                            // NodeTypes subkeys created by Install stay in place.
                            subkey.DeleteValue(id, false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Enumerates whether a MmcSnapIn is a stand-alone snap-in, or a snap-in extension.
    /// </summary>
    public enum MmcSnapInType
    {
        /// <summary>
        /// The snap-in is a stand-alone snap-in.
        /// </summary>
        Standalone = 0,
        /// <summary>
        /// The snap-in is an extension to the 'Namespace' (ie. the folder structure) part of a snap-in.
        /// </summary>
        Namespace = 1,
        /// <summary>
        /// The snap-in is an extension to the 'Context Menu' part of a snap-in.
        /// </summary>
        ContextMenu = 2,
        /// <summary>
        /// The snap-in is an extension to the 'Toolbar' part of a snap-in.
        /// </summary>
        Toolbar = 4,
        /// <summary>
        /// The snap-in is an extension to the 'Property Sheet' part of a snap-in.
        /// </summary>
        PropertySheet = 8,
        /// <summary>
        /// The snap-in is an extension to the 'Task' part of a snap-in.
        /// </summary>
        Task = 16,
        /// <summary>
        /// The snap-in is an extension to the 'Display Help' part of a snap-in.
        /// </summary>
        DisplayHelp = 32
    }
}
