using System;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using Dalnovik.Maths;
using Dalnovik.Diagnostics;
using Dalnovik.Reflection;
using System.Collections.Generic;

namespace Dalnovik.Security.License
{
	///<summary>
	/// Base class for all licenses.
	///</summary>
	public abstract class LicenseBase
	{
		/// <summary>
		/// Warnings start 90 days before ValidTo and 30 days before TrialValidTo.
		/// </summary>
		readonly TimeSpan expirationWarningWindow = new TimeSpan(90, 0, 0, 0);
		readonly TimeSpan trialExpirationWarningWindow = new TimeSpan(30, 0, 0, 0);

		/// <summary>Use this to check if a license is in place, it is the only property guaranteed to exist in a license.</summary>
		public const string ExistenceCheckProperty = "CustomerName";
        /// <summary>
        /// Shared by key hashing and persistence. Changing it invalidates keys that include dates.
        /// </summary>
        protected internal  const string dateFormat = "yyyyMMdd";

		/// <summary>
		/// Product/Product module/Add-on/Solution that the license is for.
		/// </summary>
		public abstract String ProductName { get; }

		/// <summary>
		/// Description of the product for display in GUI.
		/// </summary>
		public abstract String ProductDescription { get; }

		/// <summary>
		/// Who the license is licensed to.
		/// </summary>
		[PersistedProperty]
		public String CustomerName { get; set; }

		/// <summary>
		/// The license key for the current licensev.
		/// </summary>
		[PersistedProperty]
		public String LicenseKey { get; set; }

		/// <summary>
		/// The product license model.
		/// </summary>
		[PersistedProperty]
		public LicenseType LicenseType { get; set; }

		/// <summary>
		/// Number of Seats/PCs that are allowed to use this product in the current license.
		/// </summary>
		[PersistedProperty]
		public long? NumberOfSeats { get; set; }
 
		/// <summary>
		/// The date the license is valid to for the product (normal).
		/// </summary>
		[PersistedProperty]
		public DateTime? ValidTo { get; set; }

		/// <summary>
		/// The date the trial license is valid to for the product.
		/// </summary>
		[PersistedProperty]
		public DateTime? TrialValidTo { get; set; }

		/// <summary>
		/// True if the normal license has expired, the false.
		/// </summary>
		bool Expired
		{
			get
			{
				// The comparison is against today's date at midnight, so the license still counts
				// as valid on the ValidTo day itself. Null means no end date.
				DateTime today = NowDate;
				if (ValidTo == null)
					return false;
				else
					return today > ValidTo;
			}
		}

		/// <summary>
		/// True if the trial license has expired, the false.
		/// </summary>
		bool TrialExpired
		{
			get
			{
				DateTime today = NowDate;
				if (TrialValidTo == null)
					return false;
				else
					return today > TrialValidTo;
			}
		}

		/// <summary>
		/// Local date with the time stripped, so the day counts below are whole days.
		/// </summary>
		static DateTime NowDate
		{
			get
			{
				DateTime now = DateTime.Now;
				return new DateTime(now.Year, now.Month, now.Day);
			}
		}

		///<summary>
		/// Number of days remaining before the trial license expires.
		///</summary>
		public int DaysToTrialExpiration
		{
			get
			{
				// A null date falls back to DateTime.MinValue, which gives a large negative count.
				return (int)((TrialValidTo ?? DateTime.MinValue) - NowDate).TotalDays;
			}
		}

		///<summary>
		/// Number of days remaining before the normal license expires.
		///</summary>
		public int DaysToExpiration
		{
			get
			{
				return (int)((ValidTo ?? DateTime.MinValue) - NowDate).TotalDays;
			}
		}

		/// <summary>
		/// The date when the license cease to be valid.
		/// </summary>
		public DateTime? ExceededDate { get; set; }

		/// <summary>
		/// True if the trial license is near its expiration date.
		/// </summary>
		public bool TrialSoonExpired
		{
			get
			{
				// This is a lifted nullable comparison. A null TrialValidTo gives false, and a
				// past date gives a negative span and so true.
				return (
					(TrialValidTo - NowDate) <= trialExpirationWarningWindow
				);
			}
		}

		/// <summary>
		/// True if the license is near its expiration date.
		/// </summary>
		public bool SoonExpired
		{
			get
			{
				return (
					(ValidTo - NowDate) <= expirationWarningWindow
				);
			}
		}

		const double soonExceededPercentLimit = 0.10;

		/// <summary>
		/// Gets the state of the license.
		/// </summary>
		public LicenseState GetLicenseState()
		{
			return GetLicenseState(null);
		}

		/// <summary>
		/// Gets the state of the license.
		/// </summary>
		public LicenseState GetLicenseState(int? numberOfUsedSeats)
		{
            Tracer.LogEntrance(numberOfUsedSeats);
			// The checks run in this order. No customer name is Missing before the key is tested,
			// and a wrong key is Invalid before any date or seat check. Normal licenses check
			// expiry before seats. A null NumberOfSeats counts as 0, so any used seats above zero
			// give Exceeded. Trial licenses check only TrialExpired. Any other type with a correct
			// key is Ok.
			LicenseState state = LicenseState.Ok;

			if (String.IsNullOrEmpty(CustomerName))
			{
				state = LicenseState.Missing;
			}
			else if (!IsValid())
			{
				state = LicenseState.Invalid;
			}
			else if (LicenseType == LicenseType.Normal)
			{
				if (Expired)
				{
					state = LicenseState.UnLicensed;
				}
				else if (numberOfUsedSeats != null && numberOfUsedSeats > (NumberOfSeats ?? 0))
				{
					state = LicenseState.Exceeded;
				}
			}
			else if (LicenseType == LicenseType.Trial && TrialExpired)
			{
				state = LicenseState.Expired;
			}

			Tracer.LogExit(state);
			return state;
		}

		/// <summary>
		/// True when free seats are at most 10% of the total. With 100 seats, 90 used gives 0.10
		/// (true) and 89 used gives 0.11 (false). Using more seats than licensed gives a negative
		/// ratio and so true. With no seat count the result is false.
		/// </summary>
		public bool GetSoonExceeded(int numberOfUsedSeats)
		{
			bool soonExceeded = false;
            
            if (NumberOfSeats.HasValue && (double)(NumberOfSeats.Value - numberOfUsedSeats) / NumberOfSeats.Value <= soonExceededPercentLimit)
			{
				soonExceeded = true;
			}

			return soonExceeded;
		}

        /// <summary>
        /// Upper-cases with the current culture and hashes the UTF-16 bytes. Produces 40 upper-case
        /// hex digits.
        /// </summary>
        public static StringBuilder HashToHexSha1(string s)
		{
			byte[] clearData = Encoding.Unicode.GetBytes(s.ToUpper());
			SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
			byte[] hashedData = sha.ComputeHash(clearData);

			StringBuilder sb = new StringBuilder();
			foreach (byte b in hashedData)
			{
				sb.Append(b.ToString("X2"));
			}
            
			return sb;
		}

		/// <summary>
		/// Hashes the UTF-8 bytes as given, without case folding. Returns 24 characters of Base64
		/// ending in '=='.
		/// </summary>
		public static StringBuilder HashToHexMd5(string s)
        {
			byte[] clearData = Encoding.UTF8.GetBytes(s);
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] hashedData = md5.ComputeHash(clearData);

			return new StringBuilder(Convert.ToBase64String(hashedData));
        }

		/// <summary>
		/// Collects every public property marked PersistedProperty on the runtime type. Null values
		/// are left out, so they are absent from what gets saved.
		/// </summary>
		public virtual Dictionary<string, string> GetPersistenceProperties()
		{
			Tracer.LogEntrance();
			Dictionary<string, string> properties = new Dictionary<string, string>();
			Type persistedPropertyAttributeType = typeof(PersistedPropertyAttribute);

			foreach (PropertyInfo properyInfo in GetType().GetProperties())
			{
				PersistedPropertyAttribute persistedPropertyAttribute = (PersistedPropertyAttribute)ReflectionHelper.GetAttribute(properyInfo, persistedPropertyAttributeType);
				if (persistedPropertyAttribute != null)
				{
					object valueObject = properyInfo.GetValue(this, BindingFlags.GetProperty, null, null, CultureInfo.InvariantCulture);
					if (valueObject != null)
					{
						string s;
                        if (valueObject.GetType() == typeof(DateTime?))
                        {
                            DateTime? date = (DateTime?)valueObject;
                            s = date.Value.ToString(dateFormat);
                        }
                        else { s = valueObject.ToString(); }
						
						properties.Add(properyInfo.Name, s);
					}
				}
			}
			Tracer.LogExit(properties);
			return properties;
		}

		public virtual void Load(string fileName)
		{
			Load(new IniFileLicensePersistence(fileName));
		}

		public void Load()
		{
			Load(DefaultPersistence);
		}

		void Load(ILicensePersistence persistence)
		{
			Tracer.LogEntrance(persistence);
			Dictionary<string, string> properties = persistence.LoadProperties(ProductName);
			ParseProperties(properties);
			Tracer.LogExit();
		}

        /// <summary>
        /// Keys with no matching property are ignored. A value that fails to parse or set is logged
        /// and skipped, and that property keeps its previous value.
        /// </summary>
        protected internal void ParseProperties(Dictionary<String, String> properties) 
        { 
            foreach (KeyValuePair<string, string> keyValuePair in properties)
			{
				PropertyInfo propertyInfo = GetType().GetProperty(keyValuePair.Key);

				if (propertyInfo != null)
				{
					try
					{
                        if (propertyInfo.PropertyType == typeof(int?))
                        {
                            int val = Int32.Parse(keyValuePair.Value);
                            propertyInfo.SetValue(this, val, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                        }
                        if (propertyInfo.PropertyType == typeof(Int64?))
						{
							long l = Int64.Parse(keyValuePair.Value);
							propertyInfo.SetValue(this, l, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}

						else if (propertyInfo.PropertyType == typeof(DateTime?))
						{
                            DateTime d = DateTime.Parse(keyValuePair.Value);
							propertyInfo.SetValue(this, d, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
						else if (propertyInfo.PropertyType == typeof(LicenseType))
						{
							LicenseType lt = (LicenseType)Enum.Parse(typeof(LicenseType), keyValuePair.Value);
							propertyInfo.SetValue(this, lt, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						}
						else
						{
							propertyInfo.SetValue(this, keyValuePair.Value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
						    
                        }
					}
					catch (Exception ex)
					{
						Tracer.Log(ex);
						//just skip it
					}
				}
			}
        }

		public void Save()
		{
			Save(DefaultPersistence);
		}

		void Save(ILicensePersistence persistence)
		{
			Tracer.LogEntrance(persistence);

			persistence.SaveProperties(ProductName, ProductDescription, GetPersistenceProperties());

			Tracer.LogExit();
		}

		/// <summary>
		/// Checks the stored LicenseKey against the key derived from the current fields, so editing
		/// any hashed field makes it fail.
		/// </summary>
		bool IsValid()
		{
			bool correct = IsLicenseKeyCorrect(LicenseKey);
			return correct;
		}

        protected abstract ILicensePersistence DefaultPersistence { get; }
        protected abstract bool IsLicenseKeyCorrect(string licenseKeyToTest);
	}
}
