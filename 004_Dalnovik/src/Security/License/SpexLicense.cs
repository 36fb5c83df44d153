using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalnovik.Security.License
{
    /// <summary>
    /// Class SpexLicense.
    /// </summary>
    public class SpexLicense : LicenseBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SpexLicense"/> class.
        /// </summary>
        internal SpexLicense() { }
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public override string ProductName
        {
            get { return "Caltafen Password Notification"; }
        }
        /// <summary>
        /// Gets the description of the product.
        /// </summary>
        /// <value>The product description.</value>
        public override string ProductDescription
        {
            get { return "Caltafen Password Notification License information"; }
        }



        protected override ILicensePersistence DefaultPersistence
        {
            get { return new RegistryLicensePersistence(); }
        }

        /// <summary>
        /// Determines whether this instance is license key correct.
        /// </summary>
        /// <param name="licenseKeyToTest">The license key to test.</param>
        /// <returns><c>true</c> if the specified license key to test is license key correct; otherwise, <c>false</c>.</returns>
        protected override bool IsLicenseKeyCorrect(string licenseKeyToTest)
        {
            // The key input is laid out as _, name, F, type, E, seats, T, trial end, T, end, !, _.
            // An absent optional field leaves its markers next to each other. Changing any marker,
            // order or format invalidates every issued key.
            StringBuilder hashStr = new StringBuilder();
            hashStr.Append("_");
            hashStr.Append(CustomerName);
            hashStr.Append("F");
            // The enum is appended by its member name, so renaming a LicenseType member changes
            // the keys for that type.
            hashStr.Append(LicenseType);
            hashStr.Append("E");
            if (NumberOfSeats.HasValue)
            {
                hashStr.Append(NumberOfSeats);
            }
            hashStr.Append("T");
            if (TrialValidTo.HasValue)
            {
                hashStr.Append(TrialValidTo.Value.ToString(dateFormat, CultureInfo.InvariantCulture));
            }
            hashStr.Append("T");
            if (ValidTo.HasValue)
            {
                hashStr.Append(ValidTo.Value.ToString(dateFormat, CultureInfo.InvariantCulture));
            }
            hashStr.Append("!");
            hashStr.Append("_");
            StringBuilder hashedStr = HashToHexSha1(hashStr.ToString());
            // After these swaps the key contains no 0 or 1 characters.
            hashedStr.Replace('0', 'X');
            hashedStr.Replace('1', 'U');
            // Each position counts the dashes already inserted, giving groups of four such as
            // ABCD-EF23-4567-89AB-CDEF. The hash text must be at least 24 characters long for
            // these inserts and the substring.
            hashedStr.Insert(4, '-');
            hashedStr.Insert(9, '-');
            hashedStr.Insert(14, '-');
            hashedStr.Insert(19, '-');
            string licenseKey = hashedStr.ToString(0, 24);
            bool isValid = false;
            if (!string.IsNullOrEmpty(licenseKeyToTest) && !string.IsNullOrEmpty(licenseKey))
                isValid = (string.Compare(licenseKeyToTest, licenseKey, true) == 0);
            return isValid;
        }

    }
}
