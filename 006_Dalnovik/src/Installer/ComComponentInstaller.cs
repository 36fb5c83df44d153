/*
 * Finds the COM-registrable classes of an assembly through reflection and writes or removes their
 * registry entries through ComComponent. GetComponents walks every type, keeps those that
 * TypeShouldBeRegistered accepts, and pairs each kept type with data shared across the assembly in
 * a ComComponent. Install and Uninstall each rebuild that list and call the matching method on
 * every entry, and Rollback runs the same removal as Uninstall.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using System.Runtime.InteropServices;

using Dalnovik.Settings;

namespace Dalnovik.Installer
{
    class ComComponentInstaller : InstallerBase
    {
        /// <summary>
        /// Returns an empty list when no type qualifies. Assembly-level values are read once before
        /// the loop, and every component gets the same copy of them.
        /// </summary>
        static IEnumerable<ComComponent> GetComponents(Assembly assembly)
        {
            List<ComComponent> components = new List<ComComponent>();
            
            ComVisibleAttribute assemblyComVisibleAttribute = ReflectionHelper.GetAttribute(assembly, typeof(ComVisibleAttribute)) as ComVisibleAttribute;
            AssemblyName assemblyName = assembly.GetName();
            String assemblyLongName = assemblyName.Name;
            string assemblyFullPath = assembly.Location;
            // This is the version of the runtime running this code, not the one the assembly
            // targets, cut to three parts. For example, runtime 4.0.30319.42000 gives
            // "v4.0.30319".
            string assemblyRuntimeVersion = "v" + Environment.Version.ToString(3);
            string assemblyVersion = assemblyName.Version.ToString();
            // If any type fails to load, GetTypes throws and no component is returned.
            foreach (Type tempType in assembly.GetTypes())
            {
                // gets the GUID attribute (if any)
                GuidAttribute typeGuidAttribute = ReflectionHelper.GetAttribute(tempType, typeof(GuidAttribute)) as GuidAttribute;
                ComVisibleAttribute typeComVisibleAttribute = ReflectionHelper.GetAttribute(tempType, typeof(ComVisibleAttribute)) as ComVisibleAttribute;
                // parse the individual type if it needs to be registered
                if (TypeShouldBeRegistered(typeGuidAttribute, assemblyComVisibleAttribute, typeComVisibleAttribute))
                {
                    // get the GUID
                    Guid guidValue = new Guid(typeGuidAttribute.Value);
                    // This upper-case braced form becomes the CLSID key name and the ProgId CLSID
                    // value, while category GUIDs keep the lower-case form their attribute
                    // produces.
                    string guidString = guidValue.ToString("B").ToUpper(); // always in {BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB} format

                    // gets the Type FullName parameter (This will be the used to construct the ProgId)
                    string typeFullName = tempType.FullName;

                    // Only category attributes placed on the type itself are read here.
                    List<Attribute> parsedAttributeCategories = ReflectionHelper.GetAttributes(tempType, typeof(ComComponentCategoryAttribute));
                    List<string> categories = new List<string>();
                    if (parsedAttributeCategories.Count > 0)
                    {
                        foreach (Attribute attribute in parsedAttributeCategories)
                        {
                            categories.Add(((ComComponentCategoryAttribute)attribute).Guid);
                        }
                    }

                    components.Add(new ComComponent(typeFullName, guidString, assemblyLongName, assemblyFullPath, assemblyRuntimeVersion, assemblyVersion, categories));
                }
            }

            return components;
        }
        /// <summary>
        /// A type must have a GUID attribute, and its own ComVisible value then takes precedence
        /// over the assembly's. For example, assembly true with type false gives false. With
        /// neither ComVisible attribute present, the result is false.
        /// </summary>
        static bool TypeShouldBeRegistered(GuidAttribute guidAttribute, ComVisibleAttribute assemblyComVisibleAttribute, ComVisibleAttribute typeComVisibleAttribute)
        {
            bool result = false;
            if (guidAttribute != null)
            {
                if (typeComVisibleAttribute != null)
                {
                    result = typeComVisibleAttribute.Value;
                }
                else if (assemblyComVisibleAttribute != null)
                {
                    result = assemblyComVisibleAttribute.Value;
                }
            }

            return result;
        }
        /// <summary>
        /// Components are written in the order GetComponents yields them. An exception in one stops
        /// the loop and leaves the entries already written in place.
        /// </summary>
        public override void Install(Assembly assembly, System.Collections.IDictionary savedState, System.Configuration.Install.InstallContext installContext)
        {
            IEnumerable<ComComponent> components = GetComponents(assembly);
            foreach (ComComponent component in components)
            {
               component.Install(savedState, installContext);
            }
        }

        public override void Uninstall(Assembly assembly, System.Collections.IDictionary savedState)
        {
            foreach (ComComponent component in GetComponents(assembly))
            {
                component.Uninstall();
            }
        }

        /// <summary>
        /// Removes the keys of every component the assembly describes, whether or not Install
        /// reached them.
        /// </summary>
        public override void Rollback(Assembly assembly, System.Collections.IDictionary savedState)
        {
            Uninstall(assembly, savedState);
        }
    }
}
