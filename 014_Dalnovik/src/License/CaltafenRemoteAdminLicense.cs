using System;
using System.Resources;
using System.Text;
using System.Globalization;
using System.Security;
using Dalnovik.Exceptions;
using System.Reflection;

namespace Dalnovik.License
{
    /// <summary>
    /// License for this product. Only the key format and the state texts are defined here; the rest
    /// comes from LicenseBase.
    /// </summary>
    public class CaltafenRemoteAdminLicense : LicenseBase
    {
        private ResourceManager resourceManager;

        /// <summary>
        /// Gets the name of the product that the licenses works with.
        /// </summary>
        /// <value>The name of the product.</value>
        public override string ProductName
        {
            get { return "Caltafen Remote Admin"; }
        }

        /// <summary>
        /// Gets the product description that end users will see in Add/RemoveProgram.
        /// </summary>
        /// <value>The product description.</value>
        public override string ProductDescription
        {
            get { return "Caltafen Remote Admin License information"; }
        }

        /// <summary>
        /// Gets a message for the different LicenseState, with information explaining to the user what the license state is and how long it is valid, if possible.
        /// </summary>
        public override string LicenseStateMessage
        {
            get
            {
                string message;

                // Trial and Valid fall through to default and get the ValidLicense text.
                // NearlyExpired shares the InvalidLicense text.
                switch (base.LicenseState)
                {
                    case LicenseState.UnLicensed:
                        message = GetResourceString("UnLicensed");
                        break;

                    case LicenseState.TrialExpired:
                        message = GetResourceString("TrialExpired");
                        break;

                    case LicenseState.InvalidLicense:
                    case LicenseState.NearlyExpired:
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

        /// <summary>
        /// A null culture makes ResourceManager use the current UI culture. A name missing from the
        /// resources returns null.
        /// </summary>
        public string GetResourceString(string resourceName)
        {
            return this.resourceManager.GetString(resourceName, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaltafenRemoteAdminLicense"/> class.
        /// </summary>
        /// <param name="customerName">Name of the customer.</param>
        /// <param name="numberOfLicenses">The number of licenses.</param>
        /// <param name="trialValidTo">The last trial date.</param>
        /// <param name="validTo">The valid to date.</param>
        /// <param name="licenseKey">The license key.</param>
        /// <param name="exceededDate">The exceeded date.</param>
        /// <param name="baseName">The base name.</param>
        public CaltafenRemoteAdminLicense(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo, string licenseKey, DateTime? exceededDate, string baseName) : 
            base(customerName, licenseType, numberOfLicenses, trialValidTo, validTo, licenseKey, exceededDate)
        {
            InitResourceManager(baseName);
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="CaltafenRemoteAdminLicense"/> class.
        /// </summary>
        /// <param name="persistenceBase">The persistence base.</param>
        /// <param name="baseName">The base name.</param>
        public CaltafenRemoteAdminLicense(LicensePersistenceBase persistenceBase, string baseName) : base(persistenceBase)
        {
            InitResourceManager(baseName);
        }

        /// <summary>
        /// Inits the resource manager.
        /// </summary>
        /// <param name="baseName">Name of the base.</param>
        private void InitResourceManager(string baseName)
        {
            // create the resourcemanager for language strings
            this.resourceManager = new ResourceManager(baseName, this.GetType().Assembly);
        }

        /// <summary>
        /// Generates the license key.
        /// </summary>
        /// <param name="customerName">Name of the customer.</param>
        /// <param name="numberOfLicenses">The number of licenses.</param>
        /// <param name="trialValidTo">The trial valid to.</param>
        /// <param name="validTo">The valid to.</param>
        /// <returns></returns>
        protected override String GenerateLicenseKey(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo)
        {
            // Fields are joined with single marker letters. An absent optional value leaves an
            // empty slot between two markers instead of shifting the next field. Example with no
            // count and no dates: "_ShopB" + type + "ENGT_".
            StringBuilder key = new StringBuilder();

            key.Append("_");
            key.Append(customerName);

            key.Append("B");
            // Append(object) writes the enum member's name, so renaming a LicenseType member
            // changes every key generated for it.
            key.Append(licenseType);

            key.Append("E");
            if (numberOfLicenses.HasValue)
            {
                key.Append(numberOfLicenses);
            }

            key.Append("N");
            if (trialValidTo.HasValue)
            {
                // The invariant yyyyMMdd format keeps the key the same whatever the culture of the
                // machine generating it.
                key.Append(trialValidTo.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }

            key.Append("G");
            if (validTo.HasValue)
            {
                key.Append(validTo.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
            key.Append("T");
            key.Append("_");

            StringBuilder hash = HashToHex(key.ToString());

            // After these two replacements the key never contains the digits 0 or 1. Any stored
            // key compared with it must have been produced with the same mapping.
            hash.Replace('0', 'R');
            hash.Replace('1', 'L');

            // We like dashes on the license key
            hash.Insert(4, '-');
            // With the first dash already inserted at 4, these land at 9, 14 and 19, giving groups
            // of four characters.
            hash.Insert(9, '-');
            hash.Insert(14, '-');
            hash.Insert(19, '-');

            // The result is always 24 characters, for example "ABCD-EFGH-IJKL-MNOP-QRST".
            // HashToHex must return at least 20 characters or Insert and ToString throw. Any
            // characters past the twentieth are dropped.
            return hash.ToString(0, 24);
        }

    }
}
