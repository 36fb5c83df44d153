/*
 * Defines a license product whose default store is Active Directory. When loading from a file, it
 * falls back to the section of an older product name. A license key is accepted only when it
 * matches a value derived from the license fields.
 */
namespace Dalnovik.Security.License
{
    using System.Globalization;
    using System.Text;

    /// <summary>
	/// Caltafen GPUpdate Professional license classs.
	/// </summary>
	public class CaltafenGPUpdateProfessionalLicense : LicenseBase
	{
		private const string LegacyProductName = "Caltafen Remote Admin";
		internal CaltafenGPUpdateProfessionalLicense()
		{

		}

		public override string ProductName
		{
			get { return "Caltafen Gpupdate Professional"; }
		}

		public override string ProductDescription
		{
			get { return "Caltafen Gpupdate Professional License information"; }
		}

		protected override ILicensePersistence DefaultPersistence
		{
			get { return new GPUpdateProfessionalADLicensePersistance(); }
		}

		public override void Load(string fileName)
		{
			var iniFilePersistence = new IniFileLicensePersistence(fileName);
			// When the file has no section for the current name, the legacy section is read
			// instead; if the file itself is missing, Exists is false and LoadProperties then
			// throws LicenseMissingException.
			if (iniFilePersistence.Exists(ProductName))
				base.Load(fileName);
			else
			{
				var properties = iniFilePersistence.LoadProperties(LegacyProductName);
				ParseProperties(properties);
			}
		}


		protected override bool IsLicenseKeyCorrect(string licenseKeyToTest)
		{
			// The fields are joined between fixed separator letters, and absent optional fields
			// add nothing; CustomerName Acme, type Full, 25 seats and no dates give
			// "_AcmeBFullE25NGT_".
			var licenseKeyBase = new StringBuilder();
			licenseKeyBase.Append("_");
			licenseKeyBase.Append(CustomerName);
			licenseKeyBase.Append("B");
			licenseKeyBase.Append(LicenseType);
			licenseKeyBase.Append("E");
            if(NumberOfSeats.HasValue)
			    licenseKeyBase.Append(NumberOfSeats);
			licenseKeyBase.Append("N");
			if(TrialValidTo.HasValue)
				licenseKeyBase.Append(TrialValidTo.Value.ToString(dateFormat, CultureInfo.InvariantCulture));
			licenseKeyBase.Append("G");
			if(ValidTo.HasValue)
			    licenseKeyBase.Append(ValidTo.Value.ToString(dateFormat, CultureInfo.InvariantCulture));
			licenseKeyBase.Append("T");
			licenseKeyBase.Append("_");

			var correctLicenseKey = HashToHexSha1(licenseKeyBase.ToString());

			// Replacements made to make the license key easier to read
			// Swap 0's (zeroes) with R's.
			correctLicenseKey.Replace('0', 'R');
			// Swap 1's with L's.
			correctLicenseKey.Replace('1', 'L');
			correctLicenseKey.Insert(4, '-');
			correctLicenseKey.Insert(9, '-');
			correctLicenseKey.Insert(14, '-');
			correctLicenseKey.Insert(19, '-');
			// The 40-character hex hash grows to 44 with four dashes, and its first 24 characters
			// form five dash-separated groups of four.
			string correctLicenseString = correctLicenseKey.ToString(0, 24);

			bool result = false;

			if (!string.IsNullOrEmpty(licenseKeyToTest) && !string.IsNullOrEmpty(correctLicenseString))
			{
				// A null or empty key never matches; otherwise case is ignored.
				result = string.Compare(licenseKeyToTest, correctLicenseString, true) == 0;
			}

			return result;
		}
	}
}
