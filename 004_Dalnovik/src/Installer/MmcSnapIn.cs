/*
 * Describes and registers Microsoft Management Console snap-ins written in .NET.
 * MmcSnapInAttribute marks a class and carries its ID, display name, provider, snap-in type and an
 * optional comma-separated list of extended node types. MmcSnapIn takes those values plus the
 * assembly's location data and writes them under HKLM\SOFTWARE\Microsoft\MMC\SnapIns\<id>. For
 * non-standalone snap-ins it also adds a value named by the ID under each extended node's
 * Extensions key. Uninstall rebuilds the same paths from the ID, type and node list, so cleanup
 * finds only what matches those values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Dalnovik.Settings;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Only one per class is allowed, which matches the installer reading a single attribute per
    /// type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class MmcSnapInAttribute : Attribute
    {
        #region Constructors

        public MmcSnapInAttribute(string guid, string name, string provider, MmcSnapInType type)
        {
            // The GUID is parsed and re-emitted in braced form, so braced and unbraced input both
            // yield "FX:{...}" in Guid's lowercase hex. Any parse failure, including a null
            // string, is replaced by a plain Exception whose message includes the rejected value.
            try
            {
                Guid snapInGuid = new Guid(guid);
                this.Id = @"FX:" + snapInGuid.ToString("B");
            }
            catch
            {
                throw new Exception(string.Format("The guid parameter '{0}' passed to the MmcSnapInAttribute was of an invalid format.", guid));
            }
            this.Name = name;
            this.Provider = provider;
            this.Type = type;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Splits on commas with no trimming: "{A},{B}" gives two entries, while "{A}, {B}" keeps a
        /// leading space on the second. A null or empty ExtendedNodes gives null, not an empty
        /// sequence, and MmcSnapIn checks for that null.
        /// </summary>
        public IEnumerable<string> ExtendedNodeList
        {
            get
            {
                if (!string.IsNullOrEmpty(this.ExtendedNodes))
                {
                    return this.ExtendedNodes.Split(new[] { ',' });
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the ID of the snap-in.
        /// </summary>
        /// <value>The ID of the snap-in.</value>
        public string Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the friendly display name of the snap-in.
        /// </summary>
        /// <value>The name of the snap-in.</value>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the description and company or author information.
        /// </summary>
        /// <value>The provider information of the snap-in.</value>
        public string Provider
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the type of the snap-in (standalone or extension).
        /// </summary>
        /// <value>The type of the snap-in</value>
        public MmcSnapInType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of objects ({Guid}) that can be managed by the snap-in.
        /// </summary>
        /// <value>The list of objects that can be managed by the snap-in.</value>
        public string ExtendedNodes
        {
            // Unlike the other properties, this setter is public, so the value is supplied as a
            // named argument where the attribute is applied.
            get;
            set;
        }

        #endregion
    }


    /// <summary>
    /// Holds one snap-in's registry data, set once by the constructor. Install and Uninstall only
    /// read these fields.
    /// </summary>
    class MmcSnapIn
    {
        #region Fields

        /// <summary>
        /// Written as the FxVersion value of every snap-in, whatever the assembly.
        /// </summary>
        const string mmcVersion = @"3.0.0.0";
        /// <summary>
        /// Both roots end in a backslash, so Path.Combine appends the ID or node name directly,
        /// giving for example "SOFTWARE\Microsoft\MMC\SnapIns\FX:{G}".
        /// </summary>
        const string nodeTypesRegistryRoot = @"SOFTWARE\Microsoft\MMC\NodeTypes\";
        const string snapInsRegistryRoot = @"SOFTWARE\Microsoft\MMC\SnapIns\";
        
        readonly string applicationBase;
        readonly string assemblyName;
        readonly IEnumerable<string> extendedNodes;
        readonly string id;
        readonly string moduleName;
        readonly string nameString;
        readonly string provider;
        readonly string runtimeVersion;
        readonly MmcSnapInType snapInType;
        readonly string type;


        #endregion

        #region Methods

        public MmcSnapIn(string applicationBase, string assemblyName, string moduleName, string runtimeVersion,
            string type, string id,
            string nameString, string provider, MmcSnapInType snapInType, IEnumerable<string> extendedNodes)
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
        /// First fills the SnapIns\&lt;id&gt; key, then links the ID into each extended node, but
        /// only for extension snap-ins. A Standalone snap-in ignores any node list.
        /// </summary>
        public void Install()
        {
            // HKLM\SOFTWARE\Microsoft\MMC\SnapIns\{e6c873c0-2a8d-11d2-afb6-00c04f60b2dd}
            using (RegistryKey key = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, Path.Combine(snapInsRegistryRoot, this.id)))
            {
                key.SetValue("ApplicationBase", this.applicationBase);

                key.SetValue("AssemblyName", this.assemblyName);
                key.SetValue("ModuleName", this.moduleName);
                key.SetValue("RuntimeVersion", this.runtimeVersion);
                key.SetValue("Type", this.type);

                key.SetValue("NameString", this.nameString);
                key.SetValue("Provider", this.provider);
                key.SetValue("FxVersion", mmcVersion);

                // Only one of two marker subkeys is created. Extension gets the enum name of the
                // type as its default value. Standalone stays empty, created and closed by the
                // empty using block, and matters only because it exists.
                if (this.snapInType != MmcSnapInType.Standalone)
                {
                    // HKLM\SOFTWARE\Microsoft\MMC\SnapIns\{8cbab78c-b594-11d2-a785-00c04f79abd1}\Extension
                    using (RegistryKey extensionKey = RegistryWrapper.CreateOrOpenSubKey(key, "Extension"))
                    {
                        extensionKey.SetValue(null, this.snapInType.ToString());
                    }
                }
                else
                {
                    // HKLM\SOFTWARE\Microsoft\MMC\SnapIns\{e6c873c0-2a8d-11d2-afb6-00c04f60b2dd}\Standalone
                    using (RegistryWrapper.CreateOrOpenSubKey(key, "Standalone"))
                    {
                    }
                }
            }


            if (this.snapInType != MmcSnapInType.Standalone)
            {
                if (this.extendedNodes != null)
                {
                    // For node "{N}" and a type whose enum name is T, this writes the value
                    // "FX:{G}" with empty data into
                    // HKLM\SOFTWARE\Microsoft\MMC\NodeTypes\{N}\Extensions\T. The value's name
                    // carries the link.
                    foreach (string extendedNode in extendedNodes)
                    {                        
                        // HKLM\SOFTWARE\Microsoft\MMC\NodeTypes\{90F64750-6B2C-11d0-AB20-00C04FD91481}\Extensions\NameSpace
                        string keyString = Path.Combine(nodeTypesRegistryRoot, extendedNode);
                        keyString = Path.Combine(keyString, "Extensions");
                        keyString = Path.Combine(keyString, this.snapInType.ToString());
                        using (RegistryKey key = RegistryWrapper.CreateOrOpenSubKey(Registry.LocalMachine, keyString))
                        {
                            key.SetValue(this.id, string.Empty);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Follows the same steps as Install, but uses plain OpenSubKey so that nothing is created
        /// when keys are already missing.
        /// </summary>
        public void Uninstall()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(snapInsRegistryRoot, true))
            {
                if (regKey != null)
                {
                    // Only the snap-in's own subtree is removed; the SnapIns root itself stays.
                    RegistryWrapper.DeleteSubKeyTree(regKey, this.id);
                }
            }

            if (this.snapInType != MmcSnapInType.Standalone)
            {
                if (this.extendedNodes != null)
                {
                    foreach (string extendedNode in this.extendedNodes)
                    {                        
                        // HKLM\SOFTWARE\Microsoft\MMC\NodeTypes\{90F64750-6B2C-11d0-AB20-00C04FD91481}\Extensions\NameSpace
                        string keyString = Path.Combine(nodeTypesRegistryRoot, extendedNode);
                        keyString = Path.Combine(keyString, "Extensions");
                        keyString = Path.Combine(keyString, this.snapInType.ToString());
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyString, true))
                        {
                            if (key != null)
                            {
                                // Passing false keeps DeleteValue from throwing when the value is
                                // absent. The node's Extensions keys themselves are left in place
                                // even if they become empty.
                                key.DeleteValue(this.id, false);
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
