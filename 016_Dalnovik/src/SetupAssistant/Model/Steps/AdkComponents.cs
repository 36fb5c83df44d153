/*
 * Groups ADK components with the registry locations used to check them. ComponentsRegistryRoot is
 * the key whose value names mark components as installed.
 */
using System.Collections.Generic;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    public class AdkComponents
    {
        public AdkComponents(string installationRegistryKey, string installationRegistryRoot, string componentsRegistryRoot)
        {
            this.InstallationRegistryKey = installationRegistryKey;
            this.InstallationRegistryRoot = installationRegistryRoot;
            this.ComponentsRegistryRoot = componentsRegistryRoot;
            this.Components = new List<AdkComponent>();
        }

        public string InstallationRegistryKey { get; set; }

        public string InstallationRegistryRoot { get; set; }

        public string ComponentsRegistryRoot { get; set; }

        public List<AdkComponent> Components { get; private set; }

        /// <summary>
        /// Resets every component to not installed, so if a later status check skips this group,
        /// its components are reported as missing rather than keeping old results.
        /// </summary>
        public void ClearInstalledInformatio()
        {
            foreach (var adkComponent in this.Components)
            {
                adkComponent.IsInstalled = false;
            }
        }
    }
}
