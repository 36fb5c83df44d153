using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Settings;
using Microsoft.Win32;
using System.Collections;


namespace Dalnovik.Installer
{
    /// <summary>
    /// Installer object implementing registration and unregistration of one or more MMC snap-ins.
    /// </summary>
    class MmcSnapInInstaller : InstallerBase
    {
        /// <summary>
        /// Every class carrying MmcSnapInAttribute is registered in type order. A failure partway
        /// through leaves the earlier snap-ins registered until rollback.
        /// </summary>
        public override void Install(Assembly assembly, System.Collections.IDictionary savedState, InstallContext installContext)
        {
            List<MmcSnapIn> snapIns = MmcSnapInInstaller.GetSnapIns(assembly);
            // GetSnapIns never returns null, so this check only guards against later changes.
            if (snapIns != null)
            {
                foreach (MmcSnapIn snapIn in snapIns)
                {
                    snapIn.Install();
                }
            }
        }

        public override void Uninstall(Assembly assembly, IDictionary savedState)
        {
            List<MmcSnapIn> snapIns = MmcSnapInInstaller.GetSnapIns(assembly);
            if (snapIns != null)
            {
                foreach (MmcSnapIn snapIn in snapIns)
                {
                    snapIn.Uninstall();
                }
            }
        }

        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            // Rollback runs a full uninstall, which also removes entries that existed before this
            // install.
            this.Uninstall(assembly, savedState);
        }

        /// <summary>
        /// Gets a List of all mmc-enabled assemblies, including assembly library location, in the supplied assembly.
        /// </summary>
        /// <param name="assembly">The assembly to look in.</param>
        /// <returns>A list of all mmc-enabled assemblies.</returns>
        private static List<MmcSnapIn> GetSnapIns(Assembly assembly)
        {
            List<MmcSnapIn> snapIns = new List<MmcSnapIn>();
            AssemblyName assemblyName = assembly.GetName();
            // Every snap-in is registered with this assembly's own location and name, not with the
            // type that carries the attribute.
            string applicationBase = System.IO.Path.GetDirectoryName(assembly.Location);
            string dllName = assemblyName.Name;
            string moduleName = System.IO.Path.GetFileName(assembly.Location);
            string runtimeVersion = assembly.ImageRuntimeVersion;
            // The full display name of the assembly; the "Type" registry value uses the class's
            // assembly-qualified name instead.
            string assemblyFullName = assembly.FullName;

            // GetTypes throws ReflectionTypeLoadException when any type fails to load, which
            // aborts the whole install step.
            foreach (Type type in assembly.GetTypes())
            {
                MmcSnapInAttribute attribute = (MmcSnapInAttribute)ReflectionHelper.GetAttribute(type, typeof(MmcSnapInAttribute));
                if (attribute != null)
                {
                    string id = attribute.Id;
                    string name = attribute.Name;
                    string provider = attribute.Provider;
                    MmcSnapInType mmcSnapInType = attribute.Type;
                    IEnumerable<string> extendedNodes = attribute.ExtendedNodeList;
                    snapIns.Add(new MmcSnapIn(applicationBase, dllName, moduleName, runtimeVersion, type.AssemblyQualifiedName, id, name, provider, mmcSnapInType, extendedNodes));
                }
            }
            return snapIns;
        }
    }
}
