/*
 * Assigns a set of Windows Installer packages to the computer part of a Group Policy object. The
 * package list comes from XML in CustomProperties, and the share and GPO path come from output
 * properties. Validate compares the major.minor version of each product-folder package with the
 * highest version already assigned in the GPO, and reports done only when every package matches.
 * Execute checks that each file was copied to the share and that its major.minor equals the
 * product-folder copy. It then removes existing assignments for all packages before deploying each
 * one from the share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Dalnovik.Diagnostics;
using Dalnovik.GroupPolicy;
using Dalnovik.Setup.Msi;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    [StepCommand(StepType.DeployGpsi)]
    public class DeployGpsiCommand : StepBase
    {
        /// <summary>
        /// Describes one package. PackagePath is the source copy under Settings.ProductsRootFolder,
        /// ProductFolder and FileName, while the copy that is deployed is Share combined with
        /// FileName.
        /// </summary>
        internal class Package
        {
            public string FileName { get; set; }
            public bool Is64Bit { get; set; }
            public string ProductFolder { get; set; }
            public string PackagePath
            {
                get
                {
                    return Path.Combine(Settings.ProductsRootFolder, Path.Combine(ProductFolder, FileName));
                }
            }
        }

        private bool _customPropertiesRead;
        private List<Package> _packages;

        public DeployGpsiCommand(Component parentComponent, string path) : base(parentComponent, path)
        {
        }

        /// <summary>
        /// The list is parsed from CustomProperties on first access only. Once
        /// _customPropertiesRead is set, later changes to CustomProperties are not read.
        /// </summary>
        private List<Package> Packages
        {
            get
            {
                ParseCustomProperties();
                return _packages;
            }
        }

        public string Share
        {
            get
            {
                return GetOutputProperty("Share");
            }
        }
        public string GPOPath
        {
            get
            {
                return GetOutputProperty("GPOPath");
            }
        }

        protected internal override void Execute()
        {
            Tracer.LogEntrance();

            // Both validations show their own message before returning false, so Execute simply
            // returns without touching the GPO.
            if (!ValidatePackagePaths())
            {
                Tracer.LogExit();
                return;
            }

            if (!ValidateFileVersions())
            {
                Tracer.LogExit();
                return;
            }

            Tracer.Log("Removing any old packages that are found in the GPO");   
            string packagePath;
            // All removals finish before any deployment starts. Each removal targets the same
            // share path that the next loop deploys from.
            foreach (Package package in Packages)
            {
                packagePath = Path.Combine(Share, package.FileName);
                Gpsi.RemoveExistingPackages(GPOPath, GpoPart.Computer, packagePath);
            }

            string packageLocation ;
            InstallationOptions options;
            foreach (Package package in Packages)
            {
                Tracer.Log("Adding package: " + package.FileName);
                packageLocation = Path.Combine(Share, package.FileName);

                // Every package is assigned and shown in Add/Remove Programs. Packages not marked
                // as 64-bit also get NotInstallInWin64.
                options = InstallationOptions.ShowInAddRemoveProgram | InstallationOptions.Assign;
                if (!package.Is64Bit)
                {
                    options |= InstallationOptions.NotInstallInWin64;
                }
                
                Gpsi.Deploy(GPOPath, packageLocation, GpoPart.Computer, options);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Compares only Major and Minor of the product-folder MSI and the share MSI, so 3.2.100
        /// against 3.2.150 passes while 3.2 against 3.3 fails. The first mismatch shows a message
        /// and ends the check.
        /// </summary>
        private bool ValidateFileVersions()
        {
            Tracer.LogEntrance();

            bool returnValue = true;
            string productFolderPackagePath;
            string installationFolderPackagePath;
            foreach (Package package in Packages)
            {
                productFolderPackagePath = package.PackagePath;
                installationFolderPackagePath = Path.Combine(Share, package.FileName);
                Tracer.Log("Product folder package path: {0}, Installation folder package path: {1}", productFolderPackagePath, installationFolderPackagePath);

                WindowsInstallerPackage productFolderMsi = new WindowsInstallerPackage(productFolderPackagePath);
                WindowsInstallerPackage installationFolderMsi = new WindowsInstallerPackage(installationFolderPackagePath);

                Version productFolderMsiVersion = new Version(productFolderMsi.ProductVersion);
                Version installationFolderMsiVersion = new Version(installationFolderMsi.ProductVersion);

                Tracer.Log("Product folder MSI version: {0}, Installation folder MSI Version: {1}", productFolderMsiVersion, installationFolderMsiVersion);

                if (productFolderMsiVersion.Major != installationFolderMsiVersion.Major || productFolderMsiVersion.Minor != installationFolderMsiVersion.Minor)
                {
                    string errorMessage = string.Format("Upgrade in same share folder is not supported. {0}{0}If you are upgrading from another verison of the setup files you have to create a new folder in the share and copy the new setup files to that location.{0}{0}Setup file source: {1}", Environment.NewLine, productFolderPackagePath);
                    ViewModel.VMServices.DisplayMessage(errorMessage, "Invalid version");
                    returnValue = false;
                    break;
                }
            }

            return Tracer.LogExit(returnValue);
        }

        /// <summary>
        /// Checks that each package file exists in the share. It stops at the first missing file
        /// after telling the user which source file to copy and where.
        /// </summary>
        private bool ValidatePackagePaths()
        {
            Tracer.LogEntrance();
            bool returnValue = true;
            string packagePath;
            string message;

            foreach (Package package in Packages)
            {
                packagePath = Path.Combine(Share, package.FileName);
                Tracer.Log("Validating package path {0}", packagePath);
                if (!File.Exists(packagePath))
                {
                    message = string.Format(CultureInfo.InvariantCulture, "Cannot find file '{0}' in the selected share. {3}{3}Please copy the file to the share. {3}Source File: {1}{3}Target path: {2}.", package.FileName, package.PackagePath, Share, Environment.NewLine);
                    ViewModel.VMServices.DisplayMessage(message, "File not found");
                    returnValue = false;
                    break;
                }
            }

            return Tracer.LogExit(returnValue);
        }

        /// <summary>
        /// Without a share or a GPO path, execution is disallowed and the step is not done.
        /// Otherwise each product-folder MSI is compared with the highest major.minor assigned in
        /// the GPO: equal marks the package done, lower in the GPO sets the attention status, and
        /// higher throws. A missing file or no assigned versions leaves the package not done.
        /// </summary>
        protected internal override bool Validate()
        {
            Tracer.LogEntrance();

            if (string.IsNullOrEmpty(Share) || string.IsNullOrEmpty(GPOPath))
            {
                CommandExecutionAllowed = false;
                return Tracer.LogExit(false);
            }

            CommandExecutionAllowed = true;
            var gpositemAdded = new bool[Packages.Count];
            for (int packageIndex = 0; packageIndex < Packages.Count; packageIndex++)
            {
                gpositemAdded[packageIndex] = false;
                Package package = Packages[packageIndex];
                string packagePath = Path.Combine(Path.Combine(Settings.ProductsRootFolder, package.ProductFolder), package.FileName);

                if (File.Exists(packagePath))
                {
                    WindowsInstallerPackage msi = new WindowsInstallerPackage(packagePath);
                    Version msiVersion = new Version(msi.ProductVersion);

                    var GPSPackageVersion = Gpsi.GetAssignedPackagesVersion(GPOPath, GpoPart.Computer, packagePath);
                    // Starts at 0.0 and keeps the highest major.minor, dropping build and
                    // revision. For example, assigned 2.1.7 and 2.3.1 give 2.3, so an MSI of 2.3.5
                    // counts as the same, 2.4.0 as newer than the GPO, and 2.2.0 as older.
                    var maxVersion = new Version();
                    if (GPSPackageVersion != null && GPSPackageVersion.Count() != 0)
                    {
                        foreach (var version in GPSPackageVersion)
                        {
                            var current = new Version(version.Major, version.Minor);
                            if (maxVersion < current)
                            {
                                maxVersion = current;
                            }
                        }
                        // These input properties are overwritten for each package that has
                        // assigned versions. After the loop they hold the values of the last such
                        // package.
                        InputProperties["GPSIPACKAGEVERSION"] = maxVersion.ToString(2);
                        InputProperties["NEWPACKAGEVERSION"] = msiVersion.ToString(); ;
                        Tracer.Log("Gpsi max version: " + maxVersion.ToString(2));
                        Tracer.Log("New package version: " + msiVersion);
                        if (maxVersion.Major == msiVersion.Major && maxVersion.Minor == msiVersion.Minor)
                        {
                            Tracer.Log("Same version found in gpo");
                            gpositemAdded[packageIndex] = true;
                        }
                        else if (maxVersion.Major < msiVersion.Major || (maxVersion.Major == msiVersion.Major && maxVersion.Minor < msiVersion.Minor))
                        {
                            Tracer.Log("Old version found in GPO");
                            StatusMessage = FormatMessage(RequiresAttentionText);
                        }
                        else if (maxVersion.Major > msiVersion.Major || (maxVersion.Major == msiVersion.Major && maxVersion.Minor > msiVersion.Minor))
                        {
                            var exception = new PackageWithDifferentVersionExistException(FormatMessage(ErrorText));
                            Tracer.LogExit("Newer package already added to the GPO " + exception.Message);
                            throw exception;
                        }
                    }
                }
            }
            // True only when every element is true. One package that is missing, unassigned, or
            // older in the GPO makes the step not done.
            bool returnValue = gpositemAdded.Aggregate((current, b) => @current && b);
            return Tracer.LogExit(returnValue);
        }

        /// <summary>
        /// Builds the list from every File element anywhere in the XML, reading its Name, Is64Bit
        /// and ProductFolder attributes. A missing attribute throws when its Value is read, and an
        /// Is64Bit value that bool.Parse cannot read also throws. Empty CustomProperties gives an
        /// empty list, and the flag is set in both cases.
        /// </summary>
        private void ParseCustomProperties()
        {
            Tracer.LogEntrance();

            if (!_customPropertiesRead)
            {
                _packages = new List<Package>();

                if (!string.IsNullOrEmpty(CustomProperties))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(CustomProperties);
                    foreach (XmlElement fileElement in doc.SelectNodes("//File"))
                    {
                        _packages.Add(new Package
                                          {
                                              FileName = fileElement.Attributes["Name"].Value,
                                              Is64Bit = bool.Parse(fileElement.Attributes["Is64Bit"].Value),
                                              ProductFolder = fileElement.Attributes["ProductFolder"].Value
                                          });
                    }
                }
                _customPropertiesRead = true;
            }

            Tracer.LogExit();
        }
    }
}
