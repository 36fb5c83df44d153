using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Microsoft COM component installer class. Registers an assembly as a COM object so COM aware
    /// applications can work with a .NET assembly.
    /// </summary>
    class ComComponentInstaller : InstallerBase
    {
        #region Methods (for IAssemblyInstaller)


        /// <summary>
        /// Implements the Install step of the IAssemblyInstaller interface
        /// </summary>
        /// <param name="assembly">The assembly to be installed. </param>
        /// <param name="savedState">An {IDictionary} to save the state in</param>
        /// <param name="installContext">The installation context</param>
        public override void Install(Assembly assembly, IDictionary savedState, System.Configuration.Install.InstallContext installContext)
        {
            // Get a list of all ComComponents
            List<ComComponent> components = GetComponents(assembly);

            // Iterate through list and install each one
            foreach (ComComponent c in components)
            {
                // Each component writes its own keys; a failure in one stops the loop and leaves
                // earlier components registered until Rollback removes them.
                c.Install(savedState, installContext);
            }
        }


        /// <summary>
        /// Implements the Uninstall step of the IAssemblyInstaller interface
        /// </summary>
        /// <param name="assembly">The assembly to be uninstalled</param>
        /// <param name="savedState">An {IDictionary} for saving the state in.</param>        
        public override void Uninstall(Assembly assembly, IDictionary savedState)
        {
            // Get a list of all ComComponents
            List<ComComponent> components = GetComponents(assembly);

            // Iterate through list and uninstall each one
            foreach (ComComponent c in components)
            {
                // The component list is rebuilt from the assembly, so only types that still carry
                // the attributes get their keys deleted.
                c.Uninstall();
            }
        }


        /// <summary>
        /// Implements the Rollback step of the IAssemblyInstaller interface
        /// </summary>
        /// <param name="assembly">The assembly to roll back</param>
        /// <param name="savedState">An {IDictionary} that has the state of the original assembly</param>
        public override void Rollback(Assembly assembly, IDictionary savedState)
        {
            // Rollback does not read savedState; it removes the same keys Uninstall would,
            // including ones that existed before this install ran.
            Uninstall(assembly, savedState);
        }


        #endregion


        #region Methods (for internal use)


        /// <summary>
        /// Creates a list of {ComComponent} objects depending on the assembly provided by finding
        /// every class in the assembly with the ({ComVisibleAttribute}) and ({GuidAttribute})
        /// attributes
        /// </summary>
        /// <param name="assembly">Assembly to list components for</param>
        /// <returns>List containing ({ComVisibleAttribute}) and ({GuidAttribute}) attribute</returns>
        static List<ComComponent> GetComponents(Assembly assembly)
        {
            List<ComComponent> components = new List<ComComponent>();

            // The assembly-level ComVisible value is the fallback for types that carry no
            // ComVisible attribute of their own.
            ComVisibleAttribute assemblyComVisibleAttribute = (ComVisibleAttribute)Reflection.ReflectionHelper.GetAttribute(assembly, typeof(ComVisibleAttribute));
            string assemblyFullName = assembly.FullName;
            string assemblyFullPath = assembly.Location;
            string runtimeVersion = assembly.ImageRuntimeVersion;
            // The assembly version string (for example "1.0.2297.29579") becomes the name of the
            // versioned subkey under InprocServer32.
            string assemblyVersion = assembly.GetName().Version.ToString();
            
            // For each class in assembly...
            foreach (Type type in assembly.GetTypes())
            {
                // Both attributes are looked up once per type and passed on to
                // TypeShouldBeRegistered, which tolerates a null from either lookup.
                GuidAttribute guidAttribute = (GuidAttribute)Reflection.ReflectionHelper.GetAttribute(type, typeof(GuidAttribute));
                ComVisibleAttribute typeComVisibleAttribute = (ComVisibleAttribute)Reflection.ReflectionHelper.GetAttribute(type, typeof(ComVisibleAttribute));

                // ...if GUID attribute is found and class should be visible (explicitly or by default), create a new ComComponent
                if (TypeShouldBeRegistered(guidAttribute, assemblyComVisibleAttribute, typeComVisibleAttribute))
                {
                    // Parsing and reformatting makes the CLSID one uniform form: "B" puts braces
                    // around it and ToUpper makes the hex upper case, so install and uninstall
                    // name the same key.
                    Guid typeGuid = new Guid(guidAttribute.Value);
                    string componentGuid = typeGuid.ToString("B").ToUpper();
                    string componentName = type.FullName;
                    IList<Attribute> categoryAttributes = Reflection.ReflectionHelper.GetAttributes(type, typeof(ComComponentCategoryAttribute));

                    List<string> categories = new List<string>();
                    // An empty list is still passed on, so the "Implemented Categories" key is
                    // created even when the type declares no categories.
                    if (categoryAttributes.Count > 0)
                    {
                        foreach (Attribute attribute in categoryAttributes)
                        {
                            categories.Add(((ComComponentCategoryAttribute)attribute).Guid);
                        }
                    }                    
                    
                    components.Add(new ComComponent(componentName, componentGuid, assemblyFullName, assemblyFullPath, runtimeVersion, assemblyVersion, categories));
                }
            }

            return components;
        }


        /// <summary>
        /// Checks if the class is public visible to COM and should be registered
        /// </summary>
        /// <returns>Returns {True} if class is public visible to COM</returns>
        static bool TypeShouldBeRegistered(GuidAttribute guidAttribute, ComVisibleAttribute assemblyComVisibleAttribute, ComVisibleAttribute typeComVisibleAttribute)
        {
            // A type is registered only with a Guid attribute and a ComVisible value that resolves
            // to true; with neither ComVisible attribute present it stays unregistered.
            bool register = false;

            if (guidAttribute != null)
            {
                // A ComVisible attribute on the type overrides the assembly-level one, in either
                // direction.
                if (typeComVisibleAttribute != null)
                {
                    register = typeComVisibleAttribute.Value;
                }
                else if (assemblyComVisibleAttribute != null)
                {
                    register = assemblyComVisibleAttribute.Value;
                }
            }

            return register;
        }


        #endregion
    }
}
