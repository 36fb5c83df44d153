/*
 * Reads license properties from a store and exposes them as license facts, and can replace them
 * from a license file. A root starting with HKEY selects a registry persister. Any other root
 * selects an INI-file persister, and a root starting with "Sysvol:" is first expanded to the
 * current computer's domain SYSVOL share. The constructor loads the stored properties once, and
 * UpdateLicense later swaps that cached dictionary for the newly persisted one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant
{
    internal class SetupLicenseInfo : ILicenseInfo
    {
        private readonly Product _product;
        private IDictionary<string, string> _licenseInfo;

        public SetupLicenseInfo(Product product)
        {
            _product = product;
            var licensePersister = GetLicensePersister(product.LicenseStoreSectionName, product.LicenseRoot);
            _licenseInfo = licensePersister.LoadProperties();
        }

        public bool HasValidLicense
        {
            // The null check comes first, so the && stops before IsMissing reads a null
            // dictionary.
            get { return _licenseInfo != null && !IsMissing; }
        }

        public string CustomerName
        {
            // The indexer needs the key to exist, so check IsMissing before reading this.
            get { return _licenseInfo["CustomerName"]; }
        }

        public int NumberOfSeats
        {
            get
            {
                string value;
                // NumberOfSeats is tried first and NumberOfLicenses second, so a value of "25"
                // under either key yields 25; if neither key is present the result is 0, and a
                // non-numeric value makes Parse throw.
                if (_licenseInfo.TryGetValue("NumberOfSeats", out value) ||
                    _licenseInfo.TryGetValue("NumberOfLicenses", out value))
                {
                    return Int32.Parse(value, CultureInfo.InvariantCulture);
                }
                return 0;
            }
        }

        public bool IsTrial
        {
            get { return string.Compare(_licenseInfo["LicenseType"], "Trial", StringComparison.OrdinalIgnoreCase) == 0; }
        }

        public bool IsExpired
        {
            get { return false; }
        }

        public DateTime TrialValidTo
        {
            get
            {
                string value;
                // The value must be eight digits in year, month, day order, or ParseExact throws;
                // a missing key yields DateTime.MinValue.
                return !_licenseInfo.TryGetValue("ValidTo", out value)
                    ? DateTime.MinValue
                    : DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
        }

        public bool IsMissing
        {
            get { return !_licenseInfo.ContainsKey("CustomerName"); }
        }

        public void UpdateLicense(string filePath)
        {
            // The cached dictionary changes only if PersistLicense returns, so a rejected file
            // leaves the current license in place.
            _licenseInfo = PersistLicense(_product.LicenseFileSectionName, _product.LicenseStoreSectionName, filePath,
                _product.LicenseRoot);
        }

        /// <summary>
        /// Loads the new license through the update section, checks it, and only then saves it to
        /// the store. The check runs before the save, so a file without CustomerName throws
        /// ArgumentException and never overwrites the stored license.
        /// </summary>
        internal static IDictionary<string, string> PersistLicense(string updateSectionName, string storeSectionName,
            string licenseFilePath, string licenseRoot)
        {
            var licenseUpdater = GetLicensePersister(updateSectionName, licenseFilePath);
            var licensePersister = GetLicensePersister(storeSectionName, licenseRoot);

            var license = licenseUpdater.LoadProperties();

            if (!license.ContainsKey("CustomerName"))
            {
                throw new ArgumentException("Invalid license file.");
            }

            licensePersister.SaveProperties(license);
            return license;
        }

        private static IPropertyBagPersister GetLicensePersister(string sectionName, string licenseRoot)
        {
            if (licenseRoot.StartsWith("HKEY", StringComparison.OrdinalIgnoreCase))
            {
                // The section name is not passed on here, so it only matters for INI-file
                // persisters.
                return new RegistryPropertyBagPersister(licenseRoot);
            }

            if (licenseRoot.StartsWith("Sysvol:", StringComparison.OrdinalIgnoreCase))
            {
                var domainDnsName = Dalnovik.Identity.DomainIdentity.FromCurrentComputer().DnsName.Value;
                licenseRoot = ExpandSysvol(licenseRoot, domainDnsName);
            }

            return new IniFilePropertyBagPersister(sectionName, licenseRoot);
        }

        internal static string ExpandSysvol(string root, string domainDnsName)
        {
            var sysvol = string.Format(CultureInfo.InvariantCulture, @"\\{0}\SysVol\{0}", domainDnsName);
            // Substring(7) removes the seven-character "Sysvol:" prefix, so with domain D the root
            // "Sysvol:\Lic.ini" becomes \\D\SysVol\D\Lic.ini.
            return sysvol + root.Substring(7);
        }
    }
}
