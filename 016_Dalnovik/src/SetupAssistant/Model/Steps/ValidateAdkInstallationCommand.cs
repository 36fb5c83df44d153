/*
 * A setup step that checks that required MSI products are installed and, when executed, opens a
 * download location. CustomPropertiesAdded reads each component's UpgradeCode, display name and
 * optional version bounds into MsiComponent objects. Validate clears every flag, finds the highest
 * installed version among the products related to each upgrade code, compares it with the bounds,
 * and passes only if all components are installed. On failure it fills StatusMessage from
 * WarningText with one line per component. An empty component list passes, because All over no
 * items is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;

using Dalnovik.Diagnostics;
using Dalnovik.Setup.Msi;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    [StepCommand(StepType.ValidateAdkInstallation)]
    public class ValidateAdkInstallationCommand : StepBase
    {
        private const string DownloadLinkName = "DownloadLink";

        public ValidateAdkInstallationCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            this.Components = new List<MsiComponent>();
        }

        protected internal override void Execute()
        {
            var downloadLink = this.GetProperty(DownloadLinkName);
            // The DownloadLink property is passed to Process.Start, which opens it through the
            // shell's associated handler.
            Process.Start(downloadLink);
        }

        protected List<MsiComponent> Components { get; private set; }

        public override void CustomPropertiesAdded()
        {
            if (!string.IsNullOrEmpty(this.CustomProperties))
            {
                var customPropertiesXml = new XmlDocument();
                customPropertiesXml.LoadXml(this.CustomProperties);
                foreach (XmlElement componentsGroup in customPropertiesXml.SelectNodes("//Components"))
                {
                    foreach (XmlElement component in componentsGroup.SelectNodes(".//Component"))
                    {
                        var upgradeCode = new Guid(component.Attributes["UpgradeCode"].Value);
                        var displayName = component.Attributes["DisplayName"].Value;
                        var minVersion = component.Attributes["MinVersion"];
                        var maxVersion = component.Attributes["MaxVersion"];
                        // A missing MinVersion or MaxVersion attribute is passed as null, which
                        // MsiComponent turns into 0.0.0.0.
                        this.Components.Add(new MsiComponent(upgradeCode, displayName, minVersion == null ? null : minVersion.Value, maxVersion == null ? null : maxVersion.Value));
                    }
                }
            }
        }

        protected internal override bool Validate()
        {
            Tracer.LogEntrance();

            var components = this.Components;
            foreach (var component in components)
            {
                component.IsInstalled = false;
            }

            this.UpdateComponentsListWithInstallStatus();

            var retVal = components.All(c => c.IsInstalled);

            if (!retVal)
            {
                this.UpdateStatusMessage(components);
            }

            return Tracer.LogExit(retVal);
        }

        private void UpdateComponentsListWithInstallStatus()
        {
            foreach (var component in this.Components)
            {
                var installedVersion = this.GetInstalledVersionForUpgradeCode(component.UpgradeCode);

                // EmptyVersion means that no related product was found, or that none reported a
                // version above 0.0.0.0.
                if (installedVersion == EmptyVersion)
                {
                    // Not found
                    component.IsInstalled = false;
                }
                else
                {
                    var foundCorrectVersion = installedVersion >= component.MinVersion;
                    if (component.MaxVersion != EmptyVersion)
                    {
                        if (foundCorrectVersion)
                        {
                            foundCorrectVersion = installedVersion <= component.MaxVersion;
                        }
                    }

                    component.IsInstalled = foundCorrectVersion;
                }
            }
        }

        private Version GetInstalledVersionForUpgradeCode(Guid upgradeCode)
        {
            var retval = new Version(0, 0, 0, 0);
            var products = WindowsInstallerProduct.FindRelatedProducts(upgradeCode).Select(p => p).ToList();
            if (products.Count() != 0)
            {
                foreach (var product in products)
                {
                    var windowsInstallerProduct = new WindowsInstallerProduct(product);
                    var thisVersion = new Version(windowsInstallerProduct.ProductVersion);
                    if (thisVersion > retval)
                    {
                        retval = thisVersion;
                    }
                }
            }
            return retval;
        }

        private void UpdateStatusMessage(List<MsiComponent> components)
        {
            // Every component gets a line, and installed ones get an empty bold tag. For example,
            // A installed and B missing give "\n • A, <Bold></Bold> \n • B, <Bold>Missing</Bold>
            // ", which fills the {0} slot of WarningText.
            var statusMessage = components.Aggregate(string.Empty, (current, adkComponent) => current + string.Format("\n • {0}, <Bold>{1}</Bold> ", adkComponent.DisplayName, adkComponent.IsInstalled ? string.Empty : "Missing"));
            this.StatusMessage = string.Format(this.WarningText, statusMessage);
        }

        private static readonly Version EmptyVersion = new Version(0, 0, 0, 0);
    }

    public class MsiComponent
    {
        public MsiComponent(Guid upgradeCode, string displayName, string minVersion, string maxVersion)
        {
            this.UpgradeCode = upgradeCode;
            this.DisplayName = displayName;
            this.MinVersion = minVersion == null ? new Version(0, 0, 0, 0) : new Version(minVersion);
            this.MaxVersion = maxVersion == null ? new Version(0, 0, 0, 0) : new Version(maxVersion);
        }

        public Guid UpgradeCode { get; set; }
        public string DisplayName { get; set; }
        public Version MinVersion { get; set; }
        public Version MaxVersion { get; set; }
        public bool IsInstalled { get; set; }
    }
}
