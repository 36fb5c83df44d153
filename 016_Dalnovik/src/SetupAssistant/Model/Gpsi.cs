namespace Dalnovik.SetupAssistant.Model
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.IO;
    using System.Security.Principal;
    using System.Text;
    using Dalnovik.Diagnostics;
    using Dalnovik.GroupPolicy;
    using Dalnovik.Setup;
    using Dalnovik.Setup.Msi;

    /// <summary>
    ///     Handles deployment of MSI package using Grop Policy Software Installation (GPSI).
    /// </summary>
    public static class Gpsi
    {
        /// <summary>
        /// DirectoryServicesCOMException code for a missing object; only this code is turned into a
        /// null result.
        /// </summary>
        private const int NoSuchObjectErrorCode = -2147016656;

        /// <summary>
        ///     Gets a child AD object with supplied type.
        ///     Returns null if object was not found.
        /// </summary>
        /// <param name="parent">An LDAP path to the parent object.</param>
        /// <param name="childName">The name of the child object.</param>
        /// <param name="childClass">The class of the child object.</param>
        /// <returns>The <see cref="DirectoryEntry" /> child object.</returns>
        private static DirectoryEntry GetChildEntry(DirectoryEntry parent, string childName, string childClass)
        {
            Tracer.LogEntrance(new object[] { parent, childName, childClass });
            try
            {
                // A missing child returns null, while any other directory error is rethrown to the
                // caller.
                return Tracer.LogExit(parent.Children.Find(childName, childClass));
            }
            catch (DirectoryServicesCOMException ex)
            {
                if (ex.ErrorCode == NoSuchObjectErrorCode)
                {
                    return Tracer.LogExit<DirectoryEntry>(null);
                }
                throw;
            }
        }

        /// <summary>
        /// Creates new class store if one does not already exist.
        /// Returns the class store path.
        /// </summary>
        /// <param name="parentPath">An LDAP path to the parent object.</param>
        /// <param name="gpoPath">An LDAP path to the GPO.</param>
        /// <returns>Class store path.</returns>
        private static string GetOrCreateClassStore(String parentPath, String gpoPath)
        {
            Tracer.LogEntrance(new object[] { parentPath, gpoPath});
            using (DirectoryEntry parent = new DirectoryEntry(parentPath))
            {
                // Reuses an existing class store so repeated deployments to the same GPO part do
                // not create duplicates.
                DirectoryEntry classStore = GetChildEntry(parent, "CN=Class Store", "classStore");
                if (classStore == null)
                {
                    classStore = parent.Children.Add("CN=Class Store", "classStore");
                    classStore.Properties["extensionName"].Value = "msi";
                    classStore.Properties["appSchemaVersion"].Value = "1740";
                    classStore.Properties["description"].Value = "Application Store";
                    classStore.Properties["displayName"].Value = gpoPath;
                    classStore.Properties["lastUpdateSequence"].Value = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    classStore.CommitChanges();
                }
                return Tracer.LogExit(classStore.Path);
            }
        }

        /// <summary>
        /// Creates new packages container object if one does not already exist.
        /// Returns the path to the container.
        /// </summary>
        /// <param name="parentPath">An LDAP path to the parent object.</param>
        /// <returns>Packages container path.</returns>
        private static String GetOrCreatePackagesContainer(String parentPath)
        {
            Tracer.LogEntrance(new object[] { parentPath });
            using (DirectoryEntry parent = new DirectoryEntry(parentPath))
            {
                // The packages container sits under the class store, so GetOrCreateClassStore must
                // run first.
                DirectoryEntry packages = GetChildEntry(parent, "CN=Packages", "classStore");
                if (packages == null)
                {
                    packages = parent.Children.Add("CN=Packages", "classStore");
                    packages.Properties["description"].Value = "Application Packages";
                    packages.CommitChanges();
                }
                return Tracer.LogExit(packages.Path);
            }
        }

        /// <summary>
        /// Constructs the msiScriptName attribute used to control how the software package is
        /// installed.
        /// </summary>
        /// <returns>The value to be used in the msiScriptName attribute</returns>
        private static string ConstructScriptNameValue(InstallationOptions packageFlags)
        {
            Tracer.LogEntrance(new object[] { packageFlags });
            string value = string.Empty;

            // Only the first matching flag counts: assigned wins over publish, publish over forced
            // upgrade; none gives an empty name.
            if ((packageFlags & InstallationOptions.AssignedAndAutoInstall) > 0)
            {
                value = "A";
            }
            else if ((packageFlags & InstallationOptions.Publish) > 0)
            {
                value = "P";
            }
            else if ((packageFlags & InstallationOptions.ForceUpgradeAlreadyInstalledApp) > 0)
            {
                value = "R";
            }

            return Tracer.LogExit(value);
        }

        /// <summary>
        /// Constructs the packageFlags attribute used to control how the software package is installed.
        /// </summary>  
        /// <returns>The value to be used in the msiScriptName attribute.</returns>
        private static int ConstructPackageFlagsValue(InstallationOptions packageFlags)
        {
            Tracer.LogEntrance(new object[] { packageFlags });
            uint packageFlagsCopy = (uint)packageFlags;
            // The caller's flags are kept apart from bit 0, which is cleared, and these three
            // bits, which are always set.
            packageFlagsCopy &= ~1u; // clear the deprecated StripOcsPwd flag
            // For example, input 0x1 gives 0xA0000010, which casts to a negative int because the
            // top bit is set.
            packageFlagsCopy |= 0x80000000; // Always set the installLatestVersion flag.
            packageFlagsCopy |= 0x20000000; // Always set the allowChangeableInstallTaskName flag.
            packageFlagsCopy |= 0X00000010; // Always set the InstLanguageMatch flag.

            return Tracer.LogExit<int>((int)packageFlagsCopy);
        }

        /// <summary>
        /// Saves the changes to the given Group Policy based on the given scope.
        /// </summary>
        /// <param name="gpo">A Group Policy object to save.</param>
        /// <param name="gpoPart">The scope to determine the appropriate extension guids</param>
        private static void SaveGpoChanges(IGroupPolicyObject gpo, GpoPart gpoPart)
        {
            Tracer.LogEntrance(new object[] { gpo, gpoPart });
            // Software Installation extension; the second GUID picks the computer or user snap-in,
            // matching gpoPart.
            Guid softwareInstallationGuid = new Guid("C6DC5466-785A-11D2-84D0-00C04FB169F7");
            Guid gpoPartGuid = (gpoPart == GpoPart.Computer)
                ? new Guid("942A8E4F-A261-11D1-A760-00C04FB9603F")
                : new Guid("BACF5C8A-A3C7-11D1-A760-00C04FB9603F");

            var gpoPersister = new GroupPolicyComPersister();
            gpoPersister.Save(gpo, softwareInstallationGuid, gpoPartGuid, gpoPart);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertise the MSI package with the preferences.
        /// </summary>
        /// <param name="gpoPath">The LDAP path of the GPO to deploy the package to.</param>
        /// <param name="packagePath">The path of the MSI package.</param>
        /// <param name="gpoTargetPart">A value indicating whether the package should be assigned to the Computer or User.</param>
        /// <param name="installationOptions">Installation options to use.</param>
        public static void Deploy(
            string gpoPath,
            string packagePath,
            GpoPart gpoTargetPart,
            InstallationOptions installationOptions)
        {
            Tracer.LogEntrance(new object[] { gpoPath, packagePath, gpoTargetPart, installationOptions});
            var gpoLoader = new GroupPolicyLoader();
            var groupPolicyObject = gpoLoader.GetGroupPolicyObjectByPath(gpoPath);
            var gpoPart = (gpoTargetPart == GpoPart.Computer) ? groupPolicyObject.ComputerPart : groupPolicyObject.UserPart;
            var package = new WindowsInstallerPackage(packagePath);
            // The class store is created under the chosen part, and its displayName holds the GPO
            // path.
            var classStorePath = GetOrCreateClassStore(gpoPart.LdapPath, groupPolicyObject.LdapPath);
            var packagesContainerPath = GetOrCreatePackagesContainer(classStorePath);
            // The script is written to the GPO part's file path before the directory entry that
            // points to it exists.
            var advertiseScript = CreateAdvertiseScript(package, gpoPart);

            AddPackageRegistration(packagesContainerPath, advertiseScript, package, installationOptions);
            // Saving the GPO comes after registration, so the policy is not updated when
            // registration fails.
            SaveGpoChanges(groupPolicyObject, gpoTargetPart);
            Tracer.LogExit();
        }

        /// <summary>
        /// Fins and removes all existed packages.
        /// </summary>
        /// <param name="gpoPath">The LDAP path of the GPO to deploy the package to.</param>
        /// <param name="gpoTargetPart">A value indicating whether the package should be assigned to the Computer or User.</param>
        /// <param name="packagePath">The path of the MSI package.</param>
        internal static void RemoveExistingPackages(
            string gpoPath,
            GpoPart gpoTargetPart,
            String packagePath)
        {
            Tracer.LogEntrance(new object[] { gpoPath, gpoTargetPart, packagePath });
            var gpoLoader = new GroupPolicyLoader();
            var groupPolicyObject = gpoLoader.GetGroupPolicyObjectByPath(gpoPath);
            var gpoPart = (gpoTargetPart == GpoPart.Computer) ? groupPolicyObject.ComputerPart : groupPolicyObject.UserPart;
            var package = new WindowsInstallerPackage(packagePath);

            RemoveExistingPackages(gpoPart, package);
            Tracer.LogExit();
        }
        internal static void RemoveExistingPackages(IGroupPolicyPart gpoPart, WindowsInstallerPackage package)
        {
            Tracer.LogEntrance(new object[] { gpoPart, package});
            var filter = GetFilter(package);
            using (var installedPackagesDirectoryEntry = new DirectoryEntry(gpoPart.LdapPath))
            using (var searcher = new DirectorySearcher(installedPackagesDirectoryEntry, filter))
            {
                var searchResultCollection = searcher.FindAll();
                Tracer.Log("Found " + searchResultCollection.Count + " packages");
                foreach (SearchResult searchResult in searchResultCollection)
                {
                    using (var packageDirectory = searchResult.GetDirectoryEntry())
                    {
                        // Assumes every matched registration has packageFlags; a missing value
                        // makes this cast throw.
                        var packageFlags = (int)packageDirectory.Properties["packageFlags"].Value;
                        LogInfo(packageDirectory);

                        // found assigned package
                        if ((packageFlags & 1024) > 0)
                        {
                            Tracer.Log("Found assigned package");
                            // The registration stays in the directory; it is marked for removal,
                            // including from machines that installed it.
                            UpdatePackageRegistration(packageDirectory, InstallationOptions.Remove | InstallationOptions.RemoveAlreadyInstalledApp);
                        }
                    }
                }
            }
            Tracer.LogExit();
        }

        private static void LogInfo(DirectoryEntry directoryEntry)
        {
            Tracer.Log("Package name: " + directoryEntry.Properties["packageName"].Value);
            Tracer.Log("Package display name: " + directoryEntry.Properties["displayName"].Value);
            Tracer.Log("Package flags: " + directoryEntry.Properties["packageFlags"].Value);
        }

        /// <summary>
        /// Return the packages with the supplied deployment package name version
        /// </summary>
        /// <param name="gpoPath">The LDAP path of the GPO use.</param>
        /// <param name="gpoTargetPart">A value indicating whether the package should be assigned to the Computer or User.</param>
        /// <param name="packagePath">The path of the MSI package use.</param>
        public static IEnumerable<Version> GetAssignedPackagesVersion(string gpoPath, GpoPart gpoTargetPart, String packagePath)
        {
            Tracer.LogEntrance(new object[] { gpoPath, packagePath});
            // Every assigned match is collected whatever its version; comparing them is left to
            // the caller.
            var foundHigherVersion = new List<Version>();
            var gpoLoader = new GroupPolicyLoader();
            var groupPolicyObject = gpoLoader.GetGroupPolicyObjectByPath(gpoPath);
            var gpoPart = (gpoTargetPart == GpoPart.Computer) ? groupPolicyObject.ComputerPart : groupPolicyObject.UserPart;
            var package = new WindowsInstallerPackage(packagePath);
            var filter = GetFilter(package);

            using (var installedPackagesDirectoryEntry = new DirectoryEntry(gpoPart.LdapPath))
            using (var searcher = new DirectorySearcher(installedPackagesDirectoryEntry, filter))
            {
                var searchResultCollection = searcher.FindAll();
                foreach (SearchResult searchResult in searchResultCollection)
                {
                    using (var packageDirectory = searchResult.GetDirectoryEntry())
                    {
                        var packageFlags = (int)packageDirectory.Properties["packageFlags"].Value;
                        LogInfo(packageDirectory);

                        // found assigned package
                        if ((packageFlags & 1024) > 0)
                        {
                            // Version parts are cast from directory values, so a registration
                            // without them throws here.
                            var versionNumberHi = (int)packageDirectory.Properties["versionNumberHi"].Value;
                            var versionNumberLo = (int)packageDirectory.Properties["versionNumberLo"].Value;
                            Tracer.Log(string.Format("Found version: {0}.{1}", versionNumberHi, versionNumberLo));
                            foundHigherVersion.Add(
                                 new Version(versionNumberHi, versionNumberLo));
                        }
                    }
                }
            }
            return Tracer.LogExit(foundHigherVersion);
        }

        /// <summary>
        /// Gets filter for searching available packages.
        /// Search based on upgradeProductCode dn product name.
        /// </summary>
        /// <param name="package">The windows installer package.</param>
        /// <returns>Package search filter.</returns>
        private static string GetFilter(WindowsInstallerPackage package)
        {
            Tracer.LogEntrance(new object[] { package });
            // Guid.ToByteArray uses the mixed-endian GUID layout, matching how
            // AddPackageRegistration stores upgradeProductCode.
            var upgradeProduct = new Guid(package.UpgradeCode);
            // Every byte becomes an escaped hex pair, e.g. bytes 01 AB give \01\AB, so binary
            // values match in the filter.
            var attributeUpgradeProduct = string.Format(@"\{0}", 
                BitConverter.ToString(upgradeProduct.ToByteArray()).Replace("-", @"\"));

            // A package matches on either upgrade code or product name, so a same-named product
            // with another upgrade code also matches.
            var filter = 
                string.Format(
                    "(&(objectclass=packageRegistration)(|(upgradeProductCode={0})(packageName={1})))", 
                    attributeUpgradeProduct, EscapeFilterValue(package.ProductName));

            return Tracer.LogExit(filter);
        }

        /// <summary>
        /// Escapes the characters that have a special meaning in an LDAP search filter.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeFilterValue(string value)
        {
            // Null or empty is returned unchanged and the filter then holds an empty packageName.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Creates a software package.
        /// </summary>
        /// <param name="packagesContainerPath">The LDAP path of the GPO container.</param>
        /// <param name="scriptFilePath">The filename of the advertisement script.</param>
        /// <param name="package">The windows installer package.</param>
        /// <param name="installationOptions">Installation options to use.</param>
        private static void AddPackageRegistration(
            String packagesContainerPath,
            String scriptFilePath,
            WindowsInstallerPackage package,
            InstallationOptions installationOptions)
        {
            Tracer.LogEntrance(new object[] { packagesContainerPath, scriptFilePath, package, installationOptions });

            using (var packages = new DirectoryEntry(packagesContainerPath))
            {
                // A new GUID name means each deployment adds a new registration instead of
                // replacing one.
                using (var packageRegistration = packages.Children.Add("CN=" + Guid.NewGuid(), "packageRegistration"))
                {
                    // Needs at least two dot-separated parts; a one-part version throws on
                    // versionNumbers[1].
                    var versionNumbers = package.ProductVersion.Split('.');
                    packageRegistration.Properties["msiScriptPath"].Value = scriptFilePath;
                    packageRegistration.Properties["msiFileList"].Value = "0:" + package.PackagePath;
                    packageRegistration.Properties["revision"].Value = "0";
                    packageRegistration.Properties["packageType"].Value = "5"; // assigned
                    packageRegistration.Properties["installUiLevel"].Value = "5"; // hidden installation
                    packageRegistration.Properties["versionNumberHi"].Value = versionNumbers[0];
                    packageRegistration.Properties["versionNumberLo"].Value = versionNumbers[1];
                    packageRegistration.Properties["displayName"].Value = package.ProductName;
                    packageRegistration.Properties["packageName"].Value = package.ProductName;
                    packageRegistration.Properties["localeID"].Value = package.LanguageId;
                    // Stored in the same byte layout that GetFilter searches on.
                    packageRegistration.Properties["productCode"].Value = new Guid(package.ProductCode).ToByteArray();
                    packageRegistration.Properties["upgradeProductCode"].Value = new Guid(package.UpgradeCode).ToByteArray();
                    packageRegistration.Properties["lastUpdateSequence"].Value = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    packageRegistration.Properties["machineArchitecture"].Value = ConstructPlatformName(package);
                    packageRegistration.Properties["msiScriptName"].Value = ConstructScriptNameValue(installationOptions);
                    packageRegistration.Properties["packageFlags"].Value = ConstructPackageFlagsValue(installationOptions);
                    packageRegistration.CommitChanges();
                }
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Updates a software package registration
        /// </summary>
        /// <param name="groupPolicyObject">Found package directory entry.</param>
        /// <param name="installationOptions">Installation options to use.</param>
        private static void UpdatePackageRegistration(
            DirectoryEntry groupPolicyObject, 
            InstallationOptions installationOptions)
        {
            Tracer.LogEntrance(new object[] { groupPolicyObject, installationOptions });

            groupPolicyObject.Properties["lastUpdateSequence"].Value = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            groupPolicyObject.Properties["packageFlags"].Value = ConstructPackageFlagsValue(installationOptions);
            groupPolicyObject.Properties["msiScriptName"].Value = ConstructScriptNameValue(installationOptions);
            groupPolicyObject.CommitChanges();
            Tracer.LogExit();
        }

        private static string ConstructPlatformName(WindowsInstallerPackage package)
        {
            Tracer.LogEntrance(new object[] { package});
            var platformName = package.GetPlatformName();
            // Only "intel", in any case, gets 1282; every other platform name gets 150996226.
            var result = string.Compare(platformName, "intel", StringComparison.OrdinalIgnoreCase) != 0 ? 
                "150996226" : 
                "1282";
            return Tracer.LogExit(result);
        }

        /// <summary>
        /// Creates a script to advertise the MSI package.
        /// </summary>
        /// <param name="package">The Windows Installer package.</param>
        /// <param name="gpoPart">The GPO type.</param>
        /// <returns>The path of the advertisement script file created by this method.</returns>
        private static String CreateAdvertiseScript(WindowsInstallerPackage package, IGroupPolicyPart gpoPart)
        {
            Tracer.LogEntrance(new object[] { package, gpoPart});
            var appCache = Path.Combine(gpoPart.FilePath, "Applications");
            // CreateDirectory does nothing if the folder exists, so repeated deployments share it.
            Directory.CreateDirectory(appCache);
            var fileName = GetNewScriptFileName();
            var filePath = Path.Combine(appCache, fileName);
            package.CreateAdvertisementScript(filePath, null, UserInterfaceLevels.Hidden);

            return Tracer.LogExit(filePath);
        }

        private static string GetNewScriptFileName()
        {
            Tracer.LogEntrance();
            // The braced GUID keeps script names unique in the shared Applications folder.
            return Tracer.LogExit(Guid.NewGuid().ToString("B") + ".aas");
        }
    }
}
