/*
 * Base for steps that check which ADK components are installed by looking at registry value names.
 * CustomPropertiesAdded turns the step's CustomProperties XML into a list of AdkComponents groups,
 * each holding its components. UpdateComponentsListWithInstallStatus then marks a component
 * installed when a value with its Key name exists under the group's ComponentsRegistryRoot in the
 * 32-bit HKLM view. The list is only ever appended to, so calling CustomPropertiesAdded twice adds
 * every group twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    public abstract class ValidateAdkCommandBase : StepBase
    {
        protected ValidateAdkCommandBase(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            this.Components = new List<AdkComponents>();
        }

        protected List<AdkComponents> Components { get; private set; }

        public override void CustomPropertiesAdded()
        {
            if (!string.IsNullOrEmpty(this.CustomProperties))
            {
                var customPropertiesXml = new XmlDocument();
                customPropertiesXml.LoadXml(this.CustomProperties);
                // //Components matches Components elements anywhere in the document. For each one,
                // the three registry attributes are read with no fallback.
                foreach (XmlElement componentsGroup in customPropertiesXml.SelectNodes("//Components"))
                {
                    var installationRegistryKey = componentsGroup.Attributes["InstallationRegistryKey"].Value;
                    var installationRegistryRoot = componentsGroup.Attributes["InstallationRegistryRoot"].Value;
                    var componentsRegistryRoot = componentsGroup.Attributes["ComponentsRegistryRoot"].Value;
                    Tracer.Log("InstallationRegistryRoot: {0}, InstallationRegistryKey: {1}, ComponentsRegistryRoot: {2}", installationRegistryRoot, installationRegistryKey, componentsRegistryRoot);
                    var components = new AdkComponents(installationRegistryKey, installationRegistryRoot, componentsRegistryRoot);

                    // .//Component searches only below this Components element, at any depth, so
                    // each component stays in its own group.
                    foreach (XmlElement component in componentsGroup.SelectNodes(".//Component"))
                    {
                        var id = component.Attributes["Key"].Value;
                        var displayName = component.Attributes["DisplayName"].Value;
                        components.Components.Add(new AdkComponent(displayName, id, false));
                    }

                    this.Components.Add(components);
                }
            }
        }

        protected void UpdateComponentsListWithInstallStatus()
        {
            Tracer.LogEntrance();
            try
            {
                foreach (var adkComponents in this.Components)
                {
                    // Registry32 selects the 32-bit registry view, so on 64-bit Windows the lookup
                    // goes to the WOW6432Node side.
                    if (RegistrySettings.KeyExists(Microsoft.Win32.RegistryHive.LocalMachine, adkComponents.ComponentsRegistryRoot, RegistryRedirectionMode.Registry32))
                    {
                        Tracer.Log("Key exists in registry");
                        var valueNames = RegistrySettings.GetValueNames(Microsoft.Win32.RegistryHive.LocalMachine, adkComponents.ComponentsRegistryRoot, RegistryRedirectionMode.Registry32);
                        // When the key is missing or has no values, the group's IsInstalled flags
                        // keep their previous values, so callers clear them first if old results
                        // must not carry over.
                        if (valueNames != null && valueNames.Any())
                        {
                            foreach (var component in adkComponents.Components)
                            {
                                // Matching ignores case, so a value named OPTIONID marks a
                                // component whose Id is OptionId as installed.
                                if (valueNames.Any(s => string.Equals(s, component.Id, StringComparison.OrdinalIgnoreCase)))
                                {
                                    component.IsInstalled = true;
                                }
                                else
                                {
                                    Tracer.Log("Component '{0} (Id: {1})' missing.", component.DisplayName, component.Id);
                                    component.IsInstalled = false;
                                }
                            }
                        }
                        else
                        {
                           Tracer.Log("Found 0 value names under the '{0}' registry path", adkComponents.ComponentsRegistryRoot); 
                        }
                    }
                    else
                    {
                        Tracer.Log("Could not find the key '{0}' in the registry", adkComponents.ComponentsRegistryRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Log(ex);
            }

            Tracer.LogExit();
        }
    }
}
