/*
 * Supplies the product name, description and localized state messages for one licensed product on
 * top of LicenseBase. It also builds the product's license key from the license fields. Either
 * constructor passes its data to the base and then builds the ResourceManager used by every
 * message lookup. GenerateLicenseKey turns the fields into a delimited text string, hashes it to
 * hex, and reshapes the result into five dash-separated groups of four characters.
 */
using System;
using System.Text;
using System.Management;
using System.Resources;
using System.Globalization;
using Dalnovik.GPUpdate.Command;
namespace Dalnovik.License
{
	public class CaltafenRemoteAdminLicense : LicenseBase
	{
        /// <summary>
        /// Both constructors assign this field, and GetResourceString uses it without a null check.
        /// </summary>
        private ResourceManager resourceManager;

		public override string ProductName
		{
			get
			{
				return "Caltafen Remote Admin";
			}
		}

		public override string ProductDescription
		{
			get
			{
				return "Caltafen Remote Admin License information";
			}
		}

        public override string LicenseStateMessage
        {
            get
            {
                string message;
                // InvalidLicense and TamperedLicense share one message. Every state not listed
                // here falls through to the ValidLicense text.
                switch (LicenseState)
                {
                    case LicenseState.UnLicensed:
                        message = GetResourceString("UnLicensed");
                        break;
                    case LicenseState.TrialExpired:
                        message = GetResourceString("TrialExpired");
                        break;
                    case LicenseState.InvalidLicense:
                    case LicenseState.TamperedLicense:
                        message = GetResourceString("InvalidLicense");
                        break;
                    case LicenseState.FreeLicense:
                        message = GetResourceString("FreeLicense");
                        break;
                    default:
                        message = GetResourceString("ValidLicense");
                        break;
                }
                return message;
            }
        }

        public string GetResourceString(string resourceName)
        {
            // A null culture makes ResourceManager use the current UI culture. A name missing from
            // the resources yields null.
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

        void InitResourceManager(string baseName)
        {
            // GetType() is the runtime type, so a derived class in another assembly looks up
            // baseName in that assembly.
            this.resourceManager = new ResourceManager(baseName, GetType().Assembly);
        }

		/*
		 * Format for license key:
		 * _(Customer Name)B(LicenseType)E(X)N(yyyymmdd)G(yyyymmdd)T_
		 * 
		 * Exx = Number of licenses
		 * Nyyyymmdd   trial valid to
		 * Gyyyymmdd   valid to
		 * 
		 * The customer name is case sensitive!
		 */

		/// <summary>
		/// Create a string representing the license in some human readable form and then create a hash from this string that is represented in a form suitable to type in to the text box that represents the license key.
		/// </summary>
		protected override string GenerateLicenseKey(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo)
		{
			// A missing optional value leaves its marker letter empty. Customer "Acme" with 5
			// licenses and no trial date gives "_AcmeB" + the license type name + "E5N" + "G" +
			// eight date digits + "T_".
			StringBuilder licenseKeyRaw = new StringBuilder();
			licenseKeyRaw.Append("_");
			licenseKeyRaw.Append(customerName);
			licenseKeyRaw.Append("B");
			// Appending the enum writes its member name, not its number, so renaming a member
			// changes every key.
			licenseKeyRaw.Append(licenseType);
			licenseKeyRaw.Append("E");
			if (numberOfLicenses.HasValue)
			{
				licenseKeyRaw.Append(numberOfLicenses);
			}
			licenseKeyRaw.Append("N");
			if (trialValidTo.HasValue)
			{
				licenseKeyRaw.Append(trialValidTo.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
			}
			licenseKeyRaw.Append("G");
			if (validTo.HasValue)
			{
				licenseKeyRaw.Append(validTo.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
			}
			licenseKeyRaw.Append("T");
			licenseKeyRaw.Append("_");
			StringBuilder licensKey = HashToHex(licenseKeyRaw.ToString());
			// After this step the key contains no 0 or 1 characters, only R and L in their places.
			licensKey.Replace('0','R');
			licensKey.Replace('1','L');
			// Each insert counts the dashes already added, so positions 4, 9, 14 and 19 give
			// XXXX-XXXX-XXXX-XXXX-XXXX. The hex text must have at least 20 characters, or Insert
			// or ToString throws ArgumentOutOfRangeException.
			licensKey.Insert(4, '-');
			licensKey.Insert(9, '-');
			licensKey.Insert(14, '-');
			licensKey.Insert(19, '-');
			return licensKey.ToString(0, 24);  // just the 20 first characters + the 4 '-' characters
		}

    
	}
}
