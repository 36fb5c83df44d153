using System;
using System.IO;
using System.Reflection;
using Dalnovik.Diagnostics;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// The registry paths here carry no hive, so the caller decides which root key they are opened
    /// under.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// The main registry path for settings.
        /// </summary>
        public const string RegistryRoot = @"Software\Dalnovik\Caltafen Adx";

        /// <summary>
        /// The registry path for commands that will be added to active directory lookup forms when this extension is installed.
        /// </summary>
        public const string AducExtensionRegistrationRoot = @"Software\Dalnovik\Caltafen Aduc Commands";

        /// <summary>
        /// The registry root directory for commands not registered by an outside vendor.
        /// </summary>
        public const string CommandRegistrationRoot = @"Software\Dalnovik\Caltafen Adx\Commands";

        /// <summary>
        /// The registry root directoy for commands registered by an outside vendor.
        /// </summary>
        public const string PinnedCommandRegistrationRoot = @"Software\Dalnovik\Caltafen Adx\PinnedCommands";

        /// <summary>
        /// The menu item name under the tasks menu in AD Lookup forms.
        /// </summary>
        public const string MenuItemDisplayName = "Caltafen GPUpdate Professional...";

        /// <summary>
        /// The display name for the application.
        /// </summary>
        public const string ApplicationDisplayName = "Caltafen GPUpdate Professional";

        /// <summary>
        /// Gets the current version.
        /// </summary>
        /// <value>
        /// The current version.
        /// </value>
        public static Version CurrentVersion {
            get {
                // The lazy cache takes no lock. Concurrent first reads may each load the version,
                // but they store the same value.
                if (_currentVersion == null) {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();
                    // The executing assembly is the one that contains Settings, so this matches
                    // ApplicationVersion.
                    _currentVersion = executingAssembly.GetName().Version;
                }

                return _currentVersion;
            }
        }

        private static Version _currentVersion;

        /// <summary>
        /// Gets the current version string.
        /// </summary>
        /// <value>
        /// The current version string.
        /// </value>
        public static string CurrentVersionString
        {
            get 
            {
                return CurrentVersion.ToString();
            }
        }

        /// <summary>
        /// Gets the component name for tracing purposes.
        /// </summary>
        /// <value>
        /// The component name.
        /// </value>
        public static string ComponentName
        {
            get { return "Main"; }
        }

        /// <summary>
        /// Gets the name of the application.
        /// </summary>
        /// <value>
        /// The name of the application.
        /// </value>
        public static string ApplicationName
        {
            get
            {
                // Nothing here is cached, so the file check runs on every read of this property.
                Tracer.LogEntrance();

                // The marker file is looked up in the directory of the assembly that holds
                // ExecutionController. Only its presence matters; its content is never read.
                string assemblyPath = typeof(ExecutionController).Assembly.Location;
                string rootDirectory = Path.GetDirectoryName(assemblyPath);
                string iniFilePath = Path.Combine(rootDirectory, "ProductAd.ini");

                // If the file is absent, the longer name is used. Note the casing differs from
                // ApplicationDisplayName.
                string result = "Caltafen Gpupdate Professional";
                if (File.Exists(iniFilePath))
                {
                    result = "Caltafen Gpupdate";
                }

                Tracer.LogExit(result);
                return result;
            }
        }

        /// <summary>
        /// Gets the application version.
        /// </summary>
        /// <value>
        /// The application version.
        /// </value>
        public static string ApplicationVersion
        {
            get
            {
                var assembly = typeof(Settings).Assembly;
                var version = assembly.GetName().Version;
                return version.ToString();
            }
        }
    }
}
