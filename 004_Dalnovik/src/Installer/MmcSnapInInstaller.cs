/*
 * Finds every type in an assembly that carries MmcSnapInAttribute and installs, uninstalls or
 * rolls back an MMC snap-in registration for each one. GetSnapIns rebuilds the list by reflection
 * on every call, so Uninstall and Rollback work from the assembly's current attributes rather than
 * from savedState, which none of these methods reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Dalnovik.Settings;

namespace Dalnovik.Installer
{
    class MmcSnapInInstaller : InstallerBase
    {
        #region IAssemblyInstaller Members

        public override void Install(Assembly assembly, IDictionary savedState, InstallContext installContext)
        {
            List<MmcSnapIn> mmcSnapIns = GetSnapIns(assembly);

            if (mmcSnapIns != null)
            {
                foreach (MmcSnapIn snapIn in mmcSnapIns)
                {
                    snapIn.Install();
                }
            }
        }


        public override void Uninstall(Assembly assembly, IDictionary savedState)
        {
            List<MmcSnapIn> mmcSnapIns = GetSnapIns(assembly);

            if (mmcSnapIns != null)
            {
                foreach (MmcSnapIn snapIn in mmcSnapIns)
                {
                    snapIn.Uninstall();
                }
            }
        }

        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            Uninstall(assembly, savedState);
        }
        #endregion
        
        static List<MmcSnapIn> GetSnapIns(Assembly assembly)
        {
            List<MmcSnapIn> mmcSnapIns = new List<MmcSnapIn>();

            AssemblyName assemblyName = assembly.GetName();
            // For an assembly at C:\App\Snap.dll, applicationBase is "C:\App" and moduleName is
            // "Snap.dll". assemblyNameString is the simple name, without version or key.
            string applicationBase = Path.GetDirectoryName(assembly.Location);
            string assemblyNameString = assemblyName.Name;
            string moduleName = Path.GetFileName(assembly.Location);
            string runtimeVersion = assembly.ImageRuntimeVersion;
            string fullName = assembly.FullName;
            
            foreach (Type type in assembly.GetTypes())
            {
                MmcSnapInAttribute attribute = (MmcSnapInAttribute)Reflection.ReflectionHelper.GetAttribute(type, typeof(MmcSnapInAttribute));
                // Types without the attribute are skipped. Each attributed type yields one
                // MmcSnapIn, and an assembly with no such types gives an empty list rather than
                // null.
                if (attribute != null)
                {
                    string id = attribute.Id;
                    string nameString = attribute.Name;
                    string provider = attribute.Provider;
                    MmcSnapInType snapInType = attribute.Type;
                    IEnumerable<string> extendedNodeList = attribute.ExtendedNodeList;
                    // The snap-in class's assembly-qualified name is passed as the type argument and
                    // written as the Type value.
                    mmcSnapIns.Add(new MmcSnapIn(applicationBase, assemblyNameString, moduleName, runtimeVersion,
                        type.AssemblyQualifiedName, id, nameString, provider, snapInType, extendedNodeList));
                }
            }

            return mmcSnapIns;
        }
    }
}
