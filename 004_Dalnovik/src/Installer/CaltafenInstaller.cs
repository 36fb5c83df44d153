/*
 * Runs install, uninstall and rollback for an assembly by first calling the base Installer step
 * and then handing the assembly to four provider objects in a fixed order. The assembly is loaded
 * from the "assemblypath" context parameter on each call. Install and Uninstall first start
 * tracing to the file named by the "LogFile" parameter; Rollback does not. Only Install passes an
 * install context to the providers, taken from the installer two levels up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Text;
using System.Reflection;

using Dalnovik.Diagnostics;

namespace Dalnovik.Installer
{
    /// <summary>
    /// RunInstaller(false) keeps installer tools from running this class on their own when they
    /// scan an assembly, so it has to be added to another installer's Installers collection.
    /// </summary>
    [RunInstaller(false)]
    public class CaltafenInstaller: System.Configuration.Install.Installer
    {
        /// <summary>
        /// Reads the Context of the parent's parent, so this installer must sit two levels below
        /// the root; a missing parent, grandparent or context throws rather than returning null.
        /// </summary>
        protected InstallContext InstallContext
        {
            get
            {
                InstallContext result = null;
                if (this.Parent != null && this.Parent.Parent != null)
                    result = this.Parent.Parent.Context;
                if (result == null)
                    throw new Exception("Could not find the InstallationContext of the root TransactedInstall.");
                return result;
            }
        }
        /// <summary>
        /// The list order is the order in which providers run in every phase: registry values
        /// first, then COM, PowerShell and MMC registration.
        /// </summary>
        private readonly List<InstallerBase> installProviders = new List<InstallerBase>();
        
        public CaltafenInstaller()
        {
            Tracer.LogEntrance();
            
            installProviders.Add(new RegistryValueInstaller());
            installProviders.Add(new ComComponentInstaller());
            installProviders.Add(new PowerShellSnapInInstaller());
            installProviders.Add(new MmcSnapInInstaller());
            
            Tracer.LogExit();
        }
        
        public override void Rollback(IDictionary savedState)
        {
            // The base step runs before any provider, here and in Uninstall and Install.
            base.Rollback(savedState);

            Assembly assembly = GetAssembly();
            foreach (InstallerBase provider in installProviders)
                provider.Rollback(assembly, savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            Tracer.InitializeTracing(true, Context.Parameters["LogFile"]);
            Tracer.Encoding = Encoding.UTF8;
            
            base.Uninstall(savedState);

            Assembly assembly = GetAssembly();
            foreach (InstallerBase provider in installProviders)
                provider.Uninstall(assembly, savedState);
        }
        
        public override void Install(IDictionary savedState)
        {
            Tracer.InitializeTracing(true, Context.Parameters["LogFile"]);
            Tracer.Encoding = Encoding.UTF8;
            
            Tracer.LogEntrance(savedState);
            base.Install(savedState);

            Assembly assembly = GetAssembly();
            foreach (InstallerBase provider in installProviders)
                provider.Install(assembly, savedState, this.InstallContext);

            Tracer.LogExit();
        }

        /// <summary>
        /// A missing "assemblypath" parameter leaves the path null, and Assembly.LoadFile then
        /// throws.
        /// </summary>
        protected Assembly GetAssembly()
        {
            string assemblyPath = Context.Parameters["assemblypath"];
            Assembly assembly = Assembly.LoadFile(assemblyPath);
            return assembly;
        }
    }
}
