/*
 * Supplies the product name, the state messages and the key derivation for the Caltafen Remote
 * Admin license on top of LicenseBase. Both constructors load a ResourceManager from the given
 * base name, and LicenseStateMessage maps the inherited LicenseState to a resource string.
 * GenerateLicenseKey joins the license fields into one marked string, hashes it through HashToHex
 * and turns the result into five dash-separated groups of four.
 */
using System;
using System.Resources;
using System.Text;
using System.Globalization;




namespace Dalnovik.License
{
    public class CaltafenRemoteAdminLicense : LicenseBase
    {
        /// <summary>
        /// Set by whichever constructor runs, so GetResourceString can rely on it after
        /// construction.
        /// </summary>
        private ResourceManager resourceManager;

        public override string ProductName
        {
            get { return "Caltafen Remote Admin"; }
        }

        public override string ProductDescription
        {
            get { return "Caltafen Remote Admin License information"; }
        }

        public override string LicenseStateMessage
        {
            get
            {
                string message;
                switch (LicenseState)
                {
                    case LicenseState.UnLicensed:
                        message = GetResourceString("UnLicensed");
                        break;
                    case LicenseState.TrialExpired:
                        message = GetResourceString("TrialExpired");
                        break;
                    case LicenseState.ValidationFailed:
                    // ValidationFailed and BlackListed show the same InvalidLicense text.
                    case LicenseState.BlackListed:
                        message = GetResourceString("InvalidLicense");
                        break;
                    case LicenseState.FreeLicense:
                        message = GetResourceString("FreeLicense");
                        break;
                    // Any state not listed above, including later additions to LicenseState, is
                    // reported as valid.
                    default:
                        message = GetResourceString("ValidLicense");
                        break;
                }

                return message;
            }
        }
        public string GetResourceString(string resourceName)
        {
            // A null culture makes ResourceManager use the current UI culture.
            return resourceManager.GetString(resourceName, null);
        }

        public CaltafenRemoteAdminLicense(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo, string licenseKey, DateTime? exceededDate, string baseName)
            : base(customerName, licenseType, numberOfLicenses, trialValidTo, validTo, licenseKey, exceededDate)
        {
            InitResourceManager(baseName);
        }

        public CaltafenRemoteAdminLicense(LicensePersistenceBase persistenceBase, string baseName)
            : base(persistenceBase)
        {
            InitResourceManager(baseName);
        }

        private void InitResourceManager(string baseName)
        {
            // GetType() gives the runtime type, so a subclass looks up resources in its own
            // assembly.
            resourceManager = new ResourceManager(baseName, this.GetType().Assembly);
        }
        protected override string GenerateLicenseKey(string customerName,
            LicenseBase.LicenseType licenseType, int? numberOfLicenses,
            DateTime? trialValidTo, DateTime? validTo)
        {
            // Each field is followed by a fixed letter, so an empty field still leaves its marker.
            // For example, customer "Acme", count 5, no trial date and no end date give
            // "_AcmeB<type>E5NGT_".
            StringBuilder licenseString = new StringBuilder();
            licenseString.Append("_");
            licenseString.Append(customerName);
            licenseString.Append("B");
            // The enum is appended as its name, so renaming a LicenseType member changes every key
            // of that type.
            licenseString.Append(licenseType);
            licenseString.Append("E");
            if (numberOfLicenses.HasValue)
            {
                licenseString.Append(numberOfLicenses);
            }

            licenseString.Append("N");
            if (trialValidTo.HasValue)
            {
                // Dates use a fixed invariant format, so the key does not depend on the machine's
                // culture.
                licenseString.Append(trialValidTo.Value.ToString("yyyyMMdd",
                    CultureInfo.InvariantCulture));
            }

            licenseString.Append("G");
            if (validTo.HasValue)
            {
                licenseString.Append(validTo.Value.ToString("yyyyMMdd",
                    CultureInfo.InvariantCulture));
            }
            licenseString.Append("T");
            licenseString.Append("_");
            StringBuilder sb = HashToHex(licenseString.ToString());
            // Hex digits 0 and 1 become R and L.
            sb.Replace('0', 'R');
            sb.Replace('1', 'L');
            // The indexes account for the dashes already inserted, so dashes land after every
            // fourth character: ABCDEFGHIJKLMNOPQRST becomes ABCD-EFGH-IJKL-MNOP-QRST.
            sb.Insert(4, '-');
            sb.Insert(9, '-');
            sb.Insert(14, '-');
            sb.Insert(19, '-');
            // Returns 24 characters, five groups of four plus four dashes, so the hex string needs
            // at least 20 characters.
            return sb.ToString(0, 24);
        }
    }
}
