using System;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Settings;
using System.Configuration.Install;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.XPath;
using System.Text;
using Dalnovik.Logic;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Description of an installer for technician utilities.
    /// </summary>
    [System.ComponentModel.RunInstaller(false)]
    public class CaltafenInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// The context is taken from the grandparent installer, which is expected to be the root
        /// TransactedInstaller. Without two parent levels this property throws.
        /// </summary>
        protected InstallContext InstallContext
        {
            get
            {
                InstallContext context = null;
                if (Parent != null && Parent.Parent != null)
                {
                    context = this.Parent.Parent.Context;
                }
                if (context == null)
                {
                    throw new Exception("Could not find the InstallationContext of the root TransactedInstall.");
                }
                return context;
            }
        }
        /// <summary>
        /// The order matters: registry settings are written first, then COM, PowerShell and MMC.
        /// Uninstall and rollback run the same order and do not reverse it.
        /// </summary>
        public CaltafenInstaller()
        {
            Tracer.LogEntrance();
            this._installProviders.Add(new RegistryValueInstaller());
            this._installProviders.Add(new ComComponentInstaller());
            this._installProviders.Add(new PowerShellSnapInInstaller());
            this._installProviders.Add(new MmcSnapInInstaller());
            Tracer.LogExit();
        }

        /// <summary>
        /// Optional rollback to the Install() of the installer.
        /// </summary>
        /// <param name="savedState">Collection of uninstallation values.</param>
        public override void Rollback(IDictionary savedState)
        {
            // Rollback does not set up tracing, unlike Install and Uninstall.
            base.Rollback(savedState);
            Assembly assembly = GetAssembly();
            foreach (InstallerBase installProvider in _installProviders)
            {
                installProvider.Rollback(assembly, savedState);
            }
        }

        /// <summary>
        /// Optional uninstallation of the installer.
        /// </summary>
        /// <param name="savedState">Collection of uninstallation values.</param>
        public override void Uninstall(IDictionary savedState)
        {
            // Tracing must be set up before any provider logs. A missing LogFile parameter is
            // passed on as null.
            Tracer.InitializeTracing(true, Context.Parameters["LogFile"]);
            Tracer.Encoding = Encoding.UTF8;
            base.Uninstall(savedState);
            Assembly assembly = GetAssembly();
            foreach (InstallerBase installProvider in _installProviders)
            {
                installProvider.Uninstall(assembly, savedState);
            }
        }

        /// <summary>
        /// Optional installation of the installer.
        /// </summary>
        /// <param name="savedState">Collection of uninstallation values.</param>
        public override void Install(IDictionary savedState)
        {
            Tracer.InitializeTracing(true, Context.Parameters["LogFile"]);
            Tracer.Encoding = Encoding.UTF8;
            Tracer.LogEntrance(savedState);
            base.Install(savedState);
            Assembly assembly = GetAssembly();
            foreach (InstallerBase installProvider in _installProviders)
            {
                installProvider.Install(assembly, savedState, this.InstallContext);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// The installer providers
        /// </summary>
        private readonly List<InstallerBase> _installProviders = new List<InstallerBase>();

        /// <summary>
        /// Retrieves the location of the assembly containing the installer classes.
        /// </summary>
        /// <returns>The assembly that holds the installer classes.</returns>
        protected Assembly GetAssembly()
        {
            // This loads the assembly named by the installer's "assemblypath" parameter, which may
            // be a different assembly from the one holding this class.
            string location = Context.Parameters["assemblypath"];

            Assembly admAssembly = System.Reflection.Assembly.LoadFile(location);
            return admAssembly;
        }
    }
}
