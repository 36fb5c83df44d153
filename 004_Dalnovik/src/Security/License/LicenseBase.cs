namespace Dalnovik.Security.License
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Text;
	using Dalnovik.Diagnostics;
	using Dalnovik.Reflection;
	using System.Security.Principal;

	/// <summary>
	/// Base class for all Caltafen software products.
	/// </summary>
	public abstract class LicenseBase
	{
		/// <summary>
		/// Dates are written and first parsed in this form. The form also feeds the license key
		/// hash, so changing it invalidates issued keys.
		/// </summary>
		protected internal const string dateFormat = "yyyyMMdd";

		/// <summary>
		/// Name of default persistence property used to determine if license already exist. ProductName property must have value
		/// before using this property.
		/// </summary>
		// ReSharper disable ConvertToConstant.Global
		// ReSharper disable InconsistentNaming
		public const string ExistenceCheckProperty = "CustomerName";
		// ReSharper restore InconsistentNaming
		// ReSharper restore ConvertToConstant.Global

		/// <summary>
		/// Soon exceeded percent limit cause a false value to be retured by GetSoonExceeded.
		/// </summary>
		private const double soonExceededPercentLimit = 0.1;

		#region Fields
		// ReSharper disable FieldCanBeMadeReadOnly.Local
		private string _customerName;
		private string _licenseKey;
		private LicenseType _licenseType;
		private long? _numberOfSeats;
		private DateTime? _validTo;
		private DateTime? _trialValidTo;
		private DateTime? _exceededDate;
		// ReSharper restore FieldCanBeMadeReadOnly.Local
		#endregion Fields

		[PersistedProperty]
		public string CustomerName
        {
            get { return this._customerName; }
            set { this._customerName = value; }
        }
		[PersistedProperty]
		public string LicenseKey
		{
			get { return this._licenseKey; }
			set { this._licenseKey = value; }
		}
		[PersistedProperty]
		public LicenseType LicenseType
		{
			get { return this._licenseType; }
			set { this._licenseType = value; }
		}
		[PersistedProperty]
		public long? NumberOfSeats
		{
			get { return this._numberOfSeats; }
			set { this._numberOfSeats = value; }
		}
		[PersistedProperty]
		public DateTime? ValidTo
		{
			get { return this._validTo; }
			set { this._validTo = value; }
		}
		[PersistedProperty]
		public DateTime? TrialValidTo
		{
			get { return this._trialValidTo; }
			set { this._trialValidTo = value; }
		}


		#region properties

		private bool Expired
		{
			// A null ValidTo makes the comparison false, so such a license never expires here. The
			// ValidTo day itself still counts as valid.
			get { return NowDate > ValidTo; }
		}
		private bool TrialExpired
		{
			get { return NowDate > TrialValidTo; }
		}

		/// <summary>
		/// Current date without time of day.
		/// </summary>
		private static DateTime NowDate
		{
			get
			{
				var now = DateTime.Now;
				return new DateTime(now.Year, now.Month, now.Day);
			}
		}

		public int DaysToTrialExpiration
		{
			// Truncated towards zero. A date ten days ahead gives 10, and a missing date gives a
			// large negative number.
			get { return (int)(((TrialValidTo ?? DateTime.MinValue) - NowDate).TotalDays); }
		}
		public int DaysToExpiration
		{
			get { return (int)(((ValidTo ?? DateTime.MinValue) - NowDate).TotalDays); }
		}
		public DateTime? ExceededDate
		{
			get { return _exceededDate; }
			set { _exceededDate = value; }
		}

		private readonly TimeSpan expirationWarningWindow = new TimeSpan(90, 0, 0, 0);
		private readonly TimeSpan trialExpirationWarningWindow = new TimeSpan(30, 0, 0, 0);

		/// <summary>
		/// Time limit for trial to be soon expired.
		/// </summary>
		public bool TrialSoonExpired
		{
			// False when TrialValidTo is null.
			get { return TrialValidTo - NowDate <= trialExpirationWarningWindow; }
		}

		/// <summary>
		/// Time limit for license to expire will soon expire.
		/// </summary>
		public bool SoonExpired
		{
			// True from 90 days before ValidTo onward, including after expiry. False when ValidTo
			// is null.
			get { return ValidTo - NowDate <= expirationWarningWindow; }
		}

		#endregion

		/// <summary>
		/// Name of current product.
		/// </summary>
		public abstract string ProductName { get; }
		/// <summary>
		/// Description of current product.
		/// </summary>
		public abstract string ProductDescription { get; }

		protected abstract ILicensePersistence DefaultPersistence { get; }

		/// <summary>
		/// Determinse current license state.
		/// </summary>
		/// <returns></returns>
		public LicenseState GetLicenseState()
		{
			return GetLicenseState(null);
		}

		/// <summary>
		/// Determinse current license state.
		/// </summary>
		/// <returns></returns>
		public LicenseState GetLicenseState(int? numberOfUsedSeats)
		{
			Tracer.LogEntrance(numberOfUsedSeats);

			// Checks run in order: missing customer, bad key, then expiry and seats. License types
			// other than Full and Trial end as Ok once the key is valid.
			LicenseState result = LicenseState.Ok;

			// Check to see if there's a license
			if(string.IsNullOrEmpty(this.CustomerName))
				result = LicenseState.Missing;
			// Check to see if it's been tampered with
			else if(!IsValid())
				result = LicenseState.Invalid;
			else
			{
				// License period type not trial
				if(this.LicenseType == LicenseType.Full)
				{
					if(this.Expired)  // The license period has expired
						result = LicenseState.UnLicensed;
					else
					{
						// A null seat count counts as zero, so any positive used count is
						// Exceeded. Seats are checked only while a Full license is unexpired.
						if(numberOfUsedSeats.HasValue && numberOfUsedSeats.Value > NumberOfSeats.GetValueOrDefault())
						{
							result = LicenseState.Exceeded;
						}
					}
				}
				else if(this.LicenseType == LicenseType.Trial && this.TrialExpired)
					result = LicenseState.Expired;
			}
			return Tracer.LogExit(result);
		}

		public bool GetSoonExceeded(int numberOfUsedSeats)
		{
			bool valueToReturn = false;
			if (NumberOfSeats.HasValue)
			{
				// This is the fraction of seats still free. 100 seats with 92 used gives 0.08,
				// which is within the 0.1 limit. Overuse gives a negative fraction and also
				// returns true.
				double percentageOverLimit = (double)(NumberOfSeats.Value - numberOfUsedSeats) / NumberOfSeats.Value;
				if (percentageOverLimit <= soonExceededPercentLimit)
				{
					valueToReturn = true;
				}
			}
			return valueToReturn;
		}

		/// <summary>
		/// Calculates SHA1 of input string
		/// </summary>
		/// <param name="s">Input string</param>
		/// <returns>SHA1 of input string.</returns>
		public static StringBuilder HashToHexSha1(string s)
		{
			//read string and compute hash
			byte[] theMessage = Encoding.Unicode.GetBytes(s.ToUpper());
			// The input is upper-cased and encoded as UTF-16, so license keys ignore the case of
			// the customer name.
			var hasher = new SHA1CryptoServiceProvider();
			byte[] theHash = hasher.ComputeHash(theMessage);
			// print hash in hexa
			var theHexHash = new StringBuilder();
			foreach (byte c in theHash)
				theHexHash.Append(c.ToString("X2"));
			return theHexHash;
		}

		/// <summary>
		/// Calculates MD5 of input string
		/// </summary>
		/// <param name="s">Input string</param>
		/// <returns>MD5 of input string.</returns>
		public static StringBuilder HashToHexMd5(string s)
		{
			//read string and compute hash
			byte[] theMessage = Encoding.UTF8.GetBytes(s);
			// Unlike the SHA1 helper, this hashes the text as given, in UTF-8, and returns Base64
			// rather than hex.
			MD5 hasher = new MD5CryptoServiceProvider();
			byte[] theHash = hasher.ComputeHash(theMessage);
			
			return new StringBuilder(Convert.ToBase64String(theHash));
		}

		/// <summary>
		/// Returns license format in a dictionary. Name of property is key and value of property is value.
		/// </summary>
		/// <returns></returns>
		public virtual Dictionary<string, string> GetPersistenceProperties()
		{
			Tracer.LogEntrance();

			var result = new Dictionary<string, string>();

			var attributeType = typeof(PersistedPropertyAttribute);

			// GetType() also picks up persisted properties declared in derived classes.
			foreach (PropertyInfo property in GetType().GetProperties())
			{
				var att = (PersistedPropertyAttribute)ReflectionHelper.GetAttribute(property, attributeType);
				if (att != null)
				{
					var value = property.GetValue(this, BindingFlags.GetProperty, null, null, CultureInfo.InvariantCulture);
					// Null values are left out, so an unset property is not stored at all.
					if (value != null)
					{
						string valueToStore;
						if (value.GetType() == typeof(DateTime?))
						{
							var date = (DateTime?)value;
							valueToStore = date.Value.ToString(dateFormat);
						}
						else
						{
							valueToStore = value.ToString();
						}
						result.Add(property.Name, valueToStore);
					}
				}
			}
			return Tracer.LogExit(result);
		}

		/// <summary>
		/// Load license information from file.
		/// </summary>
		/// <param name="fileName"></param>
		public virtual void Load(string fileName)
		{
			Load(new IniFileLicensePersistence(fileName));
		}

		/// <summary>
		/// Load license information from default persistence source.
		/// </summary>
		public void Load()
		{
			Load(DefaultPersistence);
		}

		/// <summary>
		/// Load license information from persistence provided.
		/// </summary>
		/// <param name="persistence"></param>
		private void Load(ILicensePersistence persistence)
		{
			Tracer.LogEntrance(persistence);

			var properties = persistence.LoadProperties(ProductName);

			ParseProperties(properties);
			
			Tracer.LogExit();
		}

		protected internal void ParseProperties(Dictionary<string, string> properties)
		{
			foreach (var property in properties)
			{
				// Keys with no matching public property are ignored. The name match is
				// case-sensitive.
				PropertyInfo prop = GetType().GetProperty(property.Key);
				if (prop != null)
				{
					try
					{
						if (prop.PropertyType == typeof(int?))
						{
							var value = Int32.Parse(property.Value);
							prop.SetValue(this, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
						if(prop.PropertyType == typeof(long?))
						{
							var value = Int64.Parse(property.Value);
							prop.SetValue(this, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
						else if (prop.PropertyType == typeof(DateTime?))
						{
							// Values not in the yyyyMMdd form fall back to DateTime.Parse with the
							// current culture.
							var value = DateTime.TryParseExact(property.Value, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime saved) ? saved : DateTime.Parse(property.Value);
							prop.SetValue(this, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
						else if (prop.PropertyType == typeof(LicenseType))
						{
							// Accepts a LicenseType name, matched with case, or its numeric value.
							var value = (LicenseType) Enum.Parse(typeof (LicenseType), property.Value);
							prop.SetValue(this, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
						else
						{
							prop.SetValue(this, property.Value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
					}
					catch (Exception e)
					{
						// A value that fails to parse is logged and skipped, and the remaining
						// properties still load.
						Tracer.Log(e);
					}
				}
			}
		}

		public void Save()
		{
			Save(DefaultPersistence);
		}

		private void Save(ILicensePersistence persistence)
		{
			Tracer.LogEntrance(persistence);
			// Properties are saved under ProductName, the same key Load reads back.
			persistence.SaveProperties(ProductName, ProductDescription, GetPersistenceProperties());
			Tracer.LogExit();
		}

		/// <summary>
		/// IsLicenseKeyCorrect function. Here all products will have to implement their own versions.
		/// </summary>
		/// <returns>True if license key is correct.</returns>
		protected abstract bool IsLicenseKeyCorrect(string licenseKeyToTest);


		private bool IsValid()
		{
			var isValid = IsLicenseKeyCorrect(this.LicenseKey);

			return isValid;
		}
	}
}
