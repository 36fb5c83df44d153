using System;
using System.Collections.Generic;
using System.Linq;
using Dalnovik.IO;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// The IIS features a step needs, by their package manager names (IIS-WebServerRole,
    /// IIS-ASPNET, …). pkgmgr.exe installs them, and IIS records each installed component as a
    /// value of 1 under HKLM\SOFTWARE\Microsoft\InetStp\Components.
    /// </summary>
    internal class IisSettings
    {
        private const string ComponentsKey = @"SOFTWARE\Microsoft\InetStp\Components";
        private const string FeaturePrefix = "IIS-";

        /// <summary>
        /// Features whose component value is not their name without the prefix; null marks the
        /// groups of features, which have no value of their own.
        /// </summary>
        private static readonly Dictionary<string, string> ComponentValueNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "IIS-WebServerRole", "W3SVC" },
            { "IIS-WebServer", "W3SVC" },
            { "IIS-DirectoryBrowsing", "DirectoryBrowse" },
            { "IIS-CommonHttpFeatures", null },
            { "IIS-ApplicationDevelopment", null },
            { "IIS-HealthAndDiagnostics", null },
            { "IIS-Security", null },
            { "IIS-Performance", null },
            { "IIS-WebServerManagementTools", null },
            { "IIS-IIS6ManagementCompatibility", null }
        };

        private readonly List<string> _features = new List<string>();

        public void EnableFeature(string featureName)
        {
            if (!string.IsNullOrEmpty(featureName) && !_features.Contains(featureName))
            {
                _features.Add(featureName);
            }
        }

        /// <summary>
        /// The package manager's arguments that install the features, e.g.
        /// "/iu:IIS-WebServerRole;IIS-ASPNET".
        /// </summary>
        public string GetPackageManagerParameters()
        {
            return "/iu:" + string.Join(";", _features.ToArray());
        }

        public bool IsComponentsInstalled()
        {
            return _features.Select(GetComponentValueName)
                            .Where(valueName => valueName != null)
                            .All(valueName => RegistrySettings.ReadInt(Hive.LocalMachine, ComponentsKey, valueName, 0, RegistryRedirectionMode.Registry64) == 1);
        }

        private static string GetComponentValueName(string featureName)
        {
            string valueName;
            if (ComponentValueNames.TryGetValue(featureName, out valueName))
            {
                return valueName;
            }

            return featureName.StartsWith(FeaturePrefix, StringComparison.OrdinalIgnoreCase) ? featureName.Substring(FeaturePrefix.Length) : featureName;
        }
    }
}
