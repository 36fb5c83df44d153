using System;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Generic;

using Dalnovik.Diagnostics;
using Dalnovik.Reflection;

using Microsoft.Win32;

namespace Dalnovik.Security.License
{

	///<summary>
	/// License information for the product Caltafen Deploy.
	/// Extends LicenseBase.
	///</summary>
    public class CaltafenDeployLicense : LicenseBase
	{
        /// <summary>
        /// Length of the registry-based trial that applies when no license is stored.
        /// TrialDaysRemaining counts down from this.
        /// </summary>
        const int AllowedTrialDays = 20;
        /// <summary>
        /// The trial start is kept as DateTime ticks in this HKLM value. It is separate from the
        /// license values kept under RegistryLicensePersistence's root.
        /// </summary>
        const string KeyPath = @"Software\Internal";
        const string ValueName = "MSServicePackReinstallFlag";

        public override string ProductName									// A simple get-only property that defines the productname used when storing the file.
		{
			get
			{
				return "Caltafen Deploy";
			}
		}

		public override string ProductDescription							// A simple get-only property that dfines the description used for the "About" info.
		{
			get
			{
				return "Caltafen Deploy License Information";
			}
		}

        protected override ILicensePersistence DefaultPersistence             // Method to determine which license persistence mechanism to use depending on the product.
		{
            get
            {
                return new RegistryLicensePersistence();
            }
		}

        /// <summary>
        /// A stored license with a correct key counts. With no license stored, the trial clock
        /// decides. Invalid, expired, exceeded and unlicensed states are all false. The first read
        /// can also write the trial timestamp.
        /// </summary>
        public bool HasValidLicense
        {
            get
            {
                LicenseState state = GetLicenseState();

                switch (state)
                {
                    case LicenseState.Ok:
                        return true;
                    case LicenseState.Missing:
                        return TrialDaysRemaining() > 0;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// With no readable timestamp, this starts the trial and returns the full 20. After that,
        /// whole elapsed days are subtracted: 5.9 days since the start gives 20 - 5 = 15. Twenty or
        /// more days give zero or less.
        /// </summary>
        public int TrialDaysRemaining()
        {
            DateTime timeStamp = GetTrialTimeStamp();

            int trialDaysRemaining = AllowedTrialDays;
            // MaxValue is the value GetTrialTimeStamp returns when the timestamp is absent or
            // unreadable.
            if (timeStamp == DateTime.MaxValue)
            {
                SetTrialTimeStamp();
            }
            else
            {
                TimeSpan trialAge = DateTime.Now - timeStamp;
                int daysSinceTrial = trialAge.Days;

                trialDaysRemaining = AllowedTrialDays - daysSinceTrial;
            }

            return trialDaysRemaining;
        }

        /// <summary>
        /// Stores local ticks as a decimal string and needs write access to HKLM. If the write
        /// fails, nothing is stored, so the next call again finds no timestamp and returns the full
        /// trial.
        /// </summary>
        static void SetTrialTimeStamp()
        {
            try
            {
                using (RegistryKey rootKey = Registry.LocalMachine.CreateSubKey(KeyPath))
                {
                    if (rootKey != null)
                    {
                        rootKey.SetValue(ValueName, DateTime.Now.Ticks.ToString());
                    }
                }
            }
            catch {
                // Intentional; if we can't write any info then we don't care since then this license instance isn't useful anyway.
            }
        }

        /// <summary>
        /// A missing key, a missing value, a non-string value, text that is not a number, or ticks
        /// out of range all give MaxValue.
        /// </summary>
        static DateTime GetTrialTimeStamp()
        {
            DateTime timeStamp = DateTime.MaxValue;

            try
            {
                using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(KeyPath))
                {
                    if (rootKey != null)
                    {
                        string value = (string)rootKey.GetValue(ValueName);

                        if (value != null)
                        {
                            long l = long.Parse(value);
                            timeStamp = new DateTime(l);
                        }
                    }
                }
            }
            catch {
                // Intentional; if we can't read any info then we don't care since then this license instance will be treated as a new install.
            }

            return timeStamp;
        }

		/// <summary>
		/// The key is derived only from the customer name, the seat count and a product salt.
		/// License type and dates are not part of it. A null seat count adds nothing.
		/// </summary>
		protected override bool IsLicenseKeyCorrect(String licenseKeyToTest)	// Generate a license key from info. in this license, and check it agains the input paramater.
		{
            StringBuilder sha = new StringBuilder();
            sha.Append(CustomerName);
            sha.Append(NumberOfSeats);
            sha.Append("<DEPLOY_LICENSE_SALT>");		// Caltafen Deploy
			// MD5 gives 16 bytes, so the Base64 text is 24 characters: 22 data characters followed
			// by '=='. Upper-casing means Base64 letter case doesn't matter, but the hash input,
			// including the customer name, is case-sensitive.
			StringBuilder tmp = new StringBuilder(HashToHexMd5(sha.ToString()).ToString().ToUpperInvariant());
			tmp.Replace('/', 'A');
			tmp.Replace('+', 'E');
			// These replacements run in order. '1' becomes 'O' and then every 'O' becomes 'X', so
			// '1' and 'O' both end as 'X'. Reordering these lines changes every key.
			tmp.Replace('1', 'O');
			tmp.Replace('0', 'U');
			tmp.Replace('O', 'X');
			tmp.Replace('I', 'Z');
			// Length walk: 24 after upper-casing, 23 after Remove, 24 after duplicating the
			// character at index 19, and 30 after the six dashes.
			tmp.Remove(4, 1);
			tmp.Insert(19, tmp[19]);
			tmp.Insert(4, '-');
			tmp.Insert(9, '-');
			tmp.Insert(14, '-');
			tmp.Insert(19, '-');
			tmp.Insert(24, '-');
			tmp.Insert(27, '-');

            // The first 27 characters form 'XXXX-XXXX-XXXX-XXXX-XXXX-XX'. The dash inserted at 27
            // and the two '=' padding characters fall outside this range.
            string generatedLicenseKey = tmp.ToString(0, 27);

            bool licenseKeyIsCorrect = false;

			// A null or empty key is never accepted. The comparison ignores case and uses the
			// current culture.
			if (!String.IsNullOrEmpty(licenseKeyToTest) && !String.IsNullOrEmpty(generatedLicenseKey))
			{
				licenseKeyIsCorrect = (String.Compare(licenseKeyToTest, generatedLicenseKey, true) == 0);
			}

			return licenseKeyIsCorrect;
		}
	}

	///<summary>
	/// License information for the product Caltafen Inventory.
	/// Extends LicenseBase.
	///</summary>
    public class CaltafenInventoryLicense : LicenseBase
	{
        public override string ProductName									// A simple get-only property that defines the productname used when storing the file.
		{
			get
			{
				return "Caltafen Inventory";
			}
		}

		public override string ProductDescription							// A simple get-only property that dfines the description used for the "About" info.
		{
			get
			{
				return "Caltafen Inventory License Information";
			}
		}

        protected override ILicensePersistence DefaultPersistence             // Method to determine which license persistence mechanism to use depending on the product.
		{
            get
            {
                return new RegistryLicensePersistence();
            }
		}

		/// <summary>
		/// Same steps and length walk as the Deploy key. Only the salt and the replacement letters
		/// differ.
		/// </summary>
		protected override bool IsLicenseKeyCorrect(String licenseKeyToTest)	// Generate a license key from info. in this license, and check it agains the input paramater.
		{
            StringBuilder sha = new StringBuilder();
            sha.Append(CustomerName);
            sha.Append(NumberOfSeats);
            sha.Append("<INVENTORY_LICENSE_SALT>");		// Caltafen Inventory
			StringBuilder tmp = new StringBuilder(HashToHexMd5(sha.ToString()).ToString().ToUpperInvariant());
			tmp.Replace('/', 'G');
			tmp.Replace('+', 'D');
			// '1' becomes 'T' here, and the later 'O' replacement leaves it alone.
			tmp.Replace('1', 'T');
			tmp.Replace('0', 'W');
			tmp.Replace('O', 'C');
			tmp.Replace('I', 'A');
			tmp.Remove(4, 1);
			tmp.Insert(19, tmp[19]);
			tmp.Insert(4, '-');
			tmp.Insert(9, '-');
			tmp.Insert(14, '-');
			tmp.Insert(19, '-');
			tmp.Insert(24, '-');
			tmp.Insert(27, '-');
			
			string generatedLicenseKey = tmp.ToString(0, 27);

            bool licenseKeyIsCorrect = false;

			if (!String.IsNullOrEmpty(licenseKeyToTest) && !String.IsNullOrEmpty(generatedLicenseKey))
			{
				licenseKeyIsCorrect = (String.Compare(licenseKeyToTest, generatedLicenseKey, true) == 0);
			}

			return licenseKeyIsCorrect;
		}
	}

	///<summary>
	/// License information for the product Caltafen GPUpdate Professional.
	/// Extends LicenseBase.
	///</summary>
	public class CaltafenGPUpdateProfessionalLicense : LicenseBase
    {
		/// <summary>
		/// Section name used when a license file has no section under the current ProductName.
		/// </summary>
		const string LegacyProductName = "Caltafen Remote Admin";

		/// <summary>
		/// Only code in this assembly can create it, for example LicenseHandler.
		/// </summary>
		internal CaltafenGPUpdateProfessionalLicense()
		{
		}

		public override string ProductName									// A simple get-only property that defines the productname used when storing the file.
		{
			get
			{
				return "Caltafen Gpupdate Professional";
			}
		}

		public override string ProductDescription							// A simple get-only property that dfines the description used for the "About" info.
		{
			get
			{
				return "Caltafen Gpupdate Professional License information";
			}
		}

		protected override ILicensePersistence DefaultPersistence             // Method to determine which license persistence mechanism to use depending on the product.
		{
			get
			{
				return new GPUpdateProfessionalADLicensePersistance();
			}
		}

		/// <summary>
		/// Files with no section for ProductName are read from the LegacyProductName section
		/// instead, and that section's existence is not checked first.
		/// </summary>
		public override void Load(string fileName)
		{
			if (new IniFileLicensePersistence(fileName).Exists(ProductName))
			{
				base.Load(fileName);
			}
			else
			{
				//Get licens without knowing the product. It will still be the correct license.
				var properties = new IniFileLicensePersistence(fileName).LoadProperties(LegacyProductName);
				ParseProperties(properties);
			}
		}

		/// <summary>
		/// Hash input is '_' + name + 'B' + type + 'E' + seats + 'N' + trial end + 'G' + end +
		/// 'T_'. A null field adds nothing but its letters stay. Dates use dateFormat in the
		/// invariant culture, so changing that format changes every key.
		/// </summary>
		protected override bool IsLicenseKeyCorrect(String licenseKeyToTest)	// Generate a license key from info. in this license, and check it agains the input paramater.
		{
			StringBuilder sha = new StringBuilder();
			sha.Append("_");
			sha.Append(CustomerName);
			sha.Append("B");
			sha.Append(LicenseType);
			sha.Append("E");
			
			if (NumberOfSeats != null)
			{
				sha.Append(NumberOfSeats);
			}
			
			sha.Append("N");

			if (TrialValidTo != null)
			{
				sha.Append(((DateTime)TrialValidTo).ToString(dateFormat, CultureInfo.InvariantCulture));
			}
			
			sha.Append("G");
			if (ValidTo != null)
			{
				sha.Append(((DateTime)ValidTo).ToString(dateFormat, CultureInfo.InvariantCulture));
			}
			sha.Append("T");
			sha.Append("_");

			// The helper upper-cases the input first, so customer name case does not affect this
			// key. The result is 40 hex digits.
			StringBuilder tmp = LicenseBase.HashToHexSha1(sha.ToString());
			// Only '0' and '1' are replaced, so the key never holds those two digits.
			tmp.Replace('0', 'R');
			tmp.Replace('1', 'L');
			tmp.Insert(4, '-');
			tmp.Insert(9, '-');
			tmp.Insert(14, '-');
			tmp.Insert(19, '-');

			// After four dashes the string is 44 characters long. The first 24 give
			// 'XXXX-XXXX-XXXX-XXXX-XXXX', which is the first 20 hex digits.
			string licenseKey = tmp.ToString(0, 24);

			bool licenseKeyIsCorrect = false;

			if (!String.IsNullOrEmpty(licenseKeyToTest) && !String.IsNullOrEmpty(licenseKey))
			{
				licenseKeyIsCorrect = (String.Compare(licenseKeyToTest, licenseKey, true) == 0);
			}

			return licenseKeyIsCorrect;
		}
	}

	///<summary>
	/// License information for the product Caltafen Self Service Portal.
	/// Extends LicenseBase.
	///</summary>
	class CaltafenSelfServicePortalLicense : LicenseBase
	{
		public override string ProductName							// A simple get-only property that defines the productname used when storing the file.
		{
			get
			{
				return "Caltafen Self Service Portal";
			}
		}

		public override string ProductDescription					// A simple get-only property that defines the description used for the "About" info.
		{
			get
			{
				return "Caltafen Self Service Portal License Information";
			}
		}

        protected override ILicensePersistence DefaultPersistence         // Method to determine which license persistence mechanism to use depending on the product.
		{
            get
            {
                return new RegistryLicensePersistence();
            }
		}

		/// <summary>
		/// Same layout as the GPUpdate Professional key, with separators 'B', 'A', 'S', 'T', 'U'
		/// and '0'/'1' replaced by 'H'/'Q'. The extra braces around the date blocks only scope;
		/// they add no condition.
		/// </summary>
		protected override bool IsLicenseKeyCorrect(String licenseKeyToTest) // Generate a license key from info. in this license, and check it against the input parameter.
		{
			StringBuilder sha = new StringBuilder();
			sha.Append("_");																// Self Service Portal
			sha.Append(CustomerName);
			sha.Append("B");
            sha.Append(LicenseType);
			sha.Append("A");
            if (NumberOfSeats != null) { sha.Append(NumberOfSeats); }
			sha.Append("S");
            {
                if (TrialValidTo != null)
                {
                    sha.Append(((DateTime)TrialValidTo).ToString(dateFormat, CultureInfo.InvariantCulture));
                }
            }
			sha.Append("T");
            {
                if (ValidTo != null)
                {
                    sha.Append(((DateTime)ValidTo).ToString(dateFormat, CultureInfo.InvariantCulture));
                }
            }
			sha.Append("U");
			sha.Append("_");

			StringBuilder tmp = LicenseBase.HashToHexSha1(sha.ToString());
			tmp.Replace('0', 'H');
			tmp.Replace('1', 'Q');
			tmp.Insert(4, '-');
			tmp.Insert(9, '-');
			tmp.Insert(14, '-');
			tmp.Insert(19, '-');

			string licenseKey = tmp.ToString(0, 24);

			bool licenseKeyIsCorrect = false;

			if (!String.IsNullOrEmpty(licenseKeyToTest) && !String.IsNullOrEmpty(licenseKey))
			{
				licenseKeyIsCorrect = (String.Compare(licenseKeyToTest, licenseKey, true) == 0);
			}

			return licenseKeyIsCorrect;
		}
	}

    ///<summary>
	/// License information for the product Spex.
	/// Extends LicenseBase.
	///</summary>
	public class SpexLicense : LicenseBase
    {
		/// <summary>
		/// Only code in this assembly can create it, for example LicenseHandler.
		/// </summary>
		internal SpexLicense()
		{
		}

		/// <summary>
		/// Storage paths and file sections use this name, not the class name.
		/// </summary>
		public override string ProductName									// A simple get-only property that defines the productname used when storing the file.
		{
			get
			{
				return "Caltafen Password Notification";
			}
		}

		public override string ProductDescription							// A simple get-only property that defines the description used for the "About" info.
		{
			get
			{
				return "Caltafen Password Notification License information";
			}
		}

		protected override ILicensePersistence DefaultPersistence             // Method to determine which license persistence mechanism to use depending on the product.
		{
			get
			{
				return new RegistryLicensePersistence();
			}
		}

		/// <summary>
		/// Separators 'F', 'E', 'T', 'T', '!' and '0'/'1' replaced by 'X'/'U'. Otherwise the layout
		/// matches the other SHA-1 keys.
		/// </summary>
		protected override bool IsLicenseKeyCorrect(String licenseKeyToTest)	// Generate a license key from info. in this license, and check it agains the input paramater.
		{
			StringBuilder sha = new StringBuilder();
			sha.Append("_");
			sha.Append(CustomerName);
			sha.Append("F");
			sha.Append(LicenseType);
			sha.Append("E");
			if (NumberOfSeats != null)
			{
				sha.Append(NumberOfSeats);
			}

			sha.Append("T");
			if (TrialValidTo != null)
			{
				sha.Append(((DateTime)TrialValidTo).ToString(dateFormat, CultureInfo.InvariantCulture));
			}
			sha.Append("T");
			if (ValidTo != null)
			{
				sha.Append(((DateTime)ValidTo).ToString(dateFormat, CultureInfo.InvariantCulture));
			}
			sha.Append("!");
			sha.Append("_");

			StringBuilder tmp = LicenseBase.HashToHexSha1(sha.ToString());
			tmp.Replace('0', 'X');
			tmp.Replace('1', 'U');
			tmp.Insert(4, '-');
			tmp.Insert(9, '-');
			tmp.Insert(14, '-');
			tmp.Insert(19, '-');

			string licenseKey = tmp.ToString(0, 24);

			bool licenseKeyIsCorrect = false;

			if (!String.IsNullOrEmpty(licenseKeyToTest) && !String.IsNullOrEmpty(licenseKey))
			{
				licenseKeyIsCorrect = (String.Compare(licenseKeyToTest, licenseKey, true) == 0);
			}

			return licenseKeyIsCorrect;
		}
	}

	#region Helper classes

	///<summary>
	/// Exception class to handle specific license exceptions.
	///</summary>
	[Serializable]
	public class CaltafenLicenseException : Exception
    {
		/// <summary>
		/// Only the state is recorded; the base message stays at its default.
		/// </summary>
		public CaltafenLicenseException(LicenseState licenseState)
		{
			LicenseState = licenseState;
		}

		public LicenseState LicenseState { get; set; }
	}
	#endregion
}
