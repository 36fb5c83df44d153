/*
 * Defines a license product stored in the registry by default. Its key check follows the same
 * hash-and-format scheme as the Active Directory based license, but with its own separator letters
 * and digit substitutions.
 */
namespace Dalnovik.Security.License
{
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// Caltafen Self Service portal license class
	/// </summary>
	class CaltafenSelfServicePortalLicense : LicenseBase
	{
		public override string ProductName
		{
			get { return "Caltafen Self Service Portal"; }
		}

		public override string ProductDescription
		{
			get { return "Caltafen Self Service Portal License Information"; }
		}

		protected override ILicensePersistence DefaultPersistence
		{
			get { return new RegistryLicensePersistence(); }
		}

		protected override bool IsLicenseKeyCorrect(string licenseKeyToTest)
		{
			// For CustomerName Acme, type Full, 25 seats and no dates, the hashed text is
			// "_AcmeBFullA25STU_", which HashToHexSha1 uppercases before hashing.
			var licenseKeyBase = new StringBuilder();
			licenseKeyBase.Append("_");
			licenseKeyBase.Append(CustomerName);
			licenseKeyBase.Append("B");
			licenseKeyBase.Append(LicenseType);
			licenseKeyBase.Append("A");
            if(NumberOfSeats.HasValue)
			    licenseKeyBase.Append(NumberOfSeats);
			licenseKeyBase.Append("S");
            if(TrialValidTo.HasValue)
			    licenseKeyBase.Append(TrialValidTo.Value.ToString(dateFormat, CultureInfo.InvariantCulture));
			licenseKeyBase.Append("T");
            if(ValidTo.HasValue)
			    licenseKeyBase.Append(ValidTo.Value.ToString(dateFormat, CultureInfo.InvariantCulture));
			licenseKeyBase.Append("U");
			licenseKeyBase.Append("_");

			var correctLicenseKey = HashToHexSha1(licenseKeyBase.ToString());

			// Replacements made to make the license key easier to read
			// Swap 0's (zeroes) with H's.
			correctLicenseKey.Replace('0', 'H');
			// Swap 1's with Q's.
			correctLicenseKey.Replace('1', 'Q');
			correctLicenseKey.Insert(4, '-');
			correctLicenseKey.Insert(9, '-');
			correctLicenseKey.Insert(14, '-');
			correctLicenseKey.Insert(19, '-');
			var correctLicenseString = correctLicenseKey.ToString(0, 24);

			bool result = false;

			// A null or empty key never matches; otherwise the comparison ignores case.
			if (!string.IsNullOrEmpty(licenseKeyToTest) && !string.IsNullOrEmpty(correctLicenseString))
			{
				result = string.Compare(licenseKeyToTest, correctLicenseString, true) == 0;
			}

			return result;
		}
	}
}
