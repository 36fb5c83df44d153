/*
 * Describes the product license: it supplies the product name and description, maps each license
 * state to a localized message, and derives the license key. The license can be built either from
 * explicit field values or from a persistence source. Both constructors load a ResourceManager, so
 * state messages come from resources rather than fixed text.
 */
using System;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Globalization;
using Dalnovik.License;

namespace Dalnovik.License
{
    public class CaltafenRemoteAdminLicense : LicenseBase
    {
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
                // TrialInvalid and Invalid share one message, and every state not listed falls to
                // the default "ValidLicense" text.
                switch (LicenseState)
                {
                    case LicenseState.UnLicensed:
                        return GetResourceString("UnLicensed");
                    case LicenseState.TrialExpired:
                        return GetResourceString("TrialExpired");
                    case LicenseState.TrialInvalid:
                    case LicenseState.Invalid:
                        return GetResourceString("InvalidLicense");
                    case LicenseState.Free:
                        return GetResourceString("FreeLicense");
                    default:
                        return GetResourceString("ValidLicense");
                }
            }
        }

        public string GetResourceString(string resourceName)
        {
            // A null culture makes ResourceManager use the current UI culture.
            return resourceManager.GetString(resourceName, null);
        }


        public CaltafenRemoteAdminLicense(string customerName, Dalnovik.License.LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo, string licenseKey, DateTime? exceededDate, string baseName)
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
            // Resources are looked up in the assembly of the runtime type, not necessarily the
            // assembly that declares this class.
            resourceManager = new ResourceManager(baseName, this.GetType().Assembly);
        }

        #region Key generation
        protected override string GenerateLicenseKey(string customerName, Dalnovik.License.LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo)
        {
            StringBuilder licenseKey = new StringBuilder();
            // The fields are joined between underscores, each after its own letter marker, and a
            // null value leaves nothing after its marker. For example, customer "Acme", five
            // licenses and no dates gives "_AcmeB" plus the type's name, then "E5NGT_".
            licenseKey.Append("_");
            licenseKey.Append(customerName);

            licenseKey.Append("B");
            licenseKey.Append(licenseType);

            licenseKey.Append("E");
            if (numberOfLicenses != null)
                licenseKey.Append(numberOfLicenses);

            licenseKey.Append("N");
            if (trialValidTo != null)
                licenseKey.Append(((DateTime)trialValidTo).ToString("yyyyMMdd", CultureInfo.InvariantCulture));

            licenseKey.Append("G");
            if (validTo != null)
                licenseKey.Append(((DateTime)validTo).ToString("yyyyMMdd", CultureInfo.InvariantCulture));

            licenseKey.Append("T");

            licenseKey.Append("_");

            StringBuilder hash = LicenseBase.HashToHex(licenseKey.ToString());
            // Replacing 0 and 1 with R and L means no zero or one digit appears in the key.
            hash.Replace('0', 'R');
            hash.Replace('1', 'L');
            // The dashes split the hash into groups of four, so the first 24 characters are five
            // groups joined by four dashes. This needs at least 20 hash characters, or the Insert
            // or ToString call throws.
            hash.Insert(4, '-');
            hash.Insert(9, '-');
            hash.Insert(14, '-');
            hash.Insert(19, '-');

            return hash.ToString(0, 24);
        }

        #endregion
    }
}
