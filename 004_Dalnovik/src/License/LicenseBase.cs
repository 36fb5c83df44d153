/*
 * Keeps a product license as public properties and decides its state by rebuilding the key from
 * those properties through the subclass's GenerateLicenseKey and comparing it with the stored key.
 * Properties carrying PersistedPropertyAttribute are turned into a name-to-string dictionary by
 * reflection and handed to a LicensePersistenceBase under the product name. Load reverses this,
 * converting each string by the target property's type. All date checks compare against today's
 * local date at midnight. Seat usage and the exceeded date are supplied by callers and are not
 * part of the saved data.
 */
using System;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Reflection;
using Dalnovik.Settings;

namespace Dalnovik.License
{
    /// <summary>
    /// Marks a property for GetPersistanceProperties, which saves only marked, non-null public
    /// properties; Load does not look at it and writes any public property whose name matches a
    /// stored key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class PersistedPropertyAttribute : Attribute
    {
        public PersistedPropertyAttribute()
        {
        }
    }

    /// <summary>
    /// Subclasses supply the product texts and the key algorithm. Every validity check regenerates
    /// the key from the current field values, so changing any persisted field after construction
    /// changes what IsValid returns.
    /// </summary>
    public abstract class LicenseBase
    {
        /// <summary>
        /// Dates are saved as yyyyMMdd, for example 20240131, and Load reads them back in that
        /// format (other date forms through DateTime.Parse).
        /// </summary>
        protected internal const string dateFormat = "yyyyMMdd";

        public abstract string ProductName { get; }
        public abstract string ProductDescription { get; }
        public abstract string LicenseStateMessage { get; }

        [PersistedProperty]
        public string CustomerName { get; set; }

        [PersistedProperty]
        public string LicenseKey { get; set; }

        [PersistedProperty]
        public LicenseType LicenseType { get; set; }
        protected abstract string GenerateLicenseKey(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo);

        [PersistedProperty]
        public int? NumberOfSeats { get; set; }
        [PersistedProperty]
        public DateTime? ValidTo { get; set; }
        [PersistedProperty]
        public DateTime? TrialValidTo { get; set; }

        /// <summary>
        /// Checks run in order: a key mismatch gives Invalid before type or dates are looked at.
        /// Only Full licenses consider ValidTo and seats, only Trial considers TrialValidTo, and
        /// any other type is Free.
        /// </summary>
        public LicenseState LicenseState
        {
            get
            {
                Tracer.LogEntrance();
                LicenseState state;
                if (!IsValid())
                {
                    state = LicenseState.Invalid;
                }
                else if (LicenseType == LicenseType.Full)
                {
                    if (Expired)
                    {
                        state = LicenseState.UnLicensed;
                    }
                    else
                    {
                        // A null seat count counts as 0, so any used seat gives Softt; with 10
                        // seats, 10 used stays Licensed and 11 gives Softt.
                        bool softtExceeded = NumberOfUsedSeats > NumberOfSeats.GetValueOrDefault(0);
                        state = softtExceeded ? LicenseState.Softt : LicenseState.Licensed;
                    }
                }
                else if (LicenseType == LicenseType.Trial)
                {
                    state = TrialExpired ? LicenseState.TrialExpired : LicenseState.Trial;
                }
                else
                {
                    state = LicenseState.Free;
                }
                Tracer.LogExit(state);
                return state;
            }
        }

        /// <summary>
        /// A null ValidTo never expires. Because today is taken at midnight, a ValidTo at midnight
        /// of some day is still valid throughout that day and counts as expired from the next day
        /// on.
        /// </summary>
        private bool Expired
        {
            get
            {
                DateTime now = NowDate;
                return ValidTo == null ? false : now > (DateTime)ValidTo; 
            }
        }

        private bool TrialExpired
        {
            get
            {
                DateTime now = NowDate;
                return TrialValidTo == null ? false: now > (DateTime)TrialValidTo;
            }
        }

        /// <summary>
        /// Local date with the time of day removed, so all expiry checks compare whole days.
        /// </summary>
        private static DateTime NowDate
        {
            get
            {
                DateTime now = DateTime.Now;
                return new DateTime(now.Year, now.Month, now.Day);
            }
        }

        public int DaysToTrialExpiration
        {
            get
            {
                // Whole days left, truncated toward zero: a TrialValidTo ten days after today
                // gives 10 and a past date gives a negative count. A null date gives a large
                // negative count because DateTime.MinValue is used in its place.
                return (int)((TrialValidTo ?? DateTime.MinValue) - NowDate).TotalDays;
            }
        }

        public int DaysToExpiration
        {
            get
            {
                // Same calculation as DaysToTrialExpiration, applied to ValidTo.
                return (int)((ValidTo ?? DateTime.MinValue) - NowDate).TotalDays;

            }
        }

        /// <summary>
        /// Not marked as persisted, so Save does not store it; only the constructor or a caller
        /// sets it.
        /// </summary>
        public DateTime? ExceededDate
        {
            get;
            set;
        }

        /// <summary>
        /// Supplied by the caller and not persisted; LicenseState and SoonExceeded compare it
        /// against NumberOfSeats.
        /// </summary>
        public int NumberOfUsedSeats
        {
            get;
            set;
        }
                
        public bool SoonExceeded
        {
            get
            {
                bool retval = false;
                if (NumberOfSeats != null)
                {
                    // True when the free fraction is at most 10%: with 100 seats, 91 used gives
                    // 0.09 (true) and 89 used gives 0.11 (false). Going over the limit makes the
                    // fraction negative and also true. With 0 seats the double division yields NaN
                    // when none are used (false) and negative infinity otherwise (true).
                    if (((double)((int)NumberOfSeats - NumberOfUsedSeats) / (int)NumberOfSeats) <= 0.1)
                    {
                        retval = true;
                    }
                }
                return retval;
            }
        }

        private readonly TimeSpan trialExpirationWarningWindow = new TimeSpan(30, 00, 00, 00);

        public bool TrialSoonExpired
        {
            get
            {
                // Nullable subtraction gives null when TrialValidTo is null, which yields false. A
                // date already past gives a negative span, so the flag stays true after expiry.
                TimeSpan? remainingDays = TrialValidTo - NowDate;
                return remainingDays == null ? false : remainingDays <= trialExpirationWarningWindow;
            }
        }

        private readonly TimeSpan expirationWarningWindow = new TimeSpan(90, 00, 00, 00);

        public bool SoonExpired
        {
            get
            {
                TimeSpan? remainingDays = ValidTo - NowDate;
                // Same rule as TrialSoonExpired, but for ValidTo with the 90-day window.
                return remainingDays == null ? false : remainingDays <= expirationWarningWindow;
            }
        }

        /// <summary>
        /// Stores the values as given without checking the key; validity is decided later by
        /// IsValid.
        /// </summary>
        protected LicenseBase(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo, string licenseKey, DateTime? exceededDate)
        {
            CustomerName = customerName;
            ExceededDate = exceededDate;
            LicenseKey = licenseKey;
            LicenseType = licenseType;
            NumberOfSeats = numberOfLicenses;
            TrialValidTo = trialValidTo;
            ValidTo = validTo;
        }

        protected LicenseBase(LicensePersistenceBase persistenceBase)
        {
            Tracer.LogEntrance(persistenceBase);
            // Load runs inside the base constructor, so the subclass's ProductName and
            // GenerateLicenseKey overrides are called before the subclass constructor body has
            // run. A missing license makes construction throw LicenseMissingException.
            Load(persistenceBase);
            Tracer.LogExit();
        }

        public static StringBuilder HashToHex(string s)
        {
            // Upper-casing first makes the hash ignore the input's case. The text is hashed as
            // UTF-16 little-endian bytes with SHA-1, giving 20 bytes written as 40 upper-case hex
            // digits.
            byte[] bytes = Encoding.Unicode.GetBytes(s.ToUpper());
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

            byte[] hashedBytes = sha1.ComputeHash(bytes);

            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashedBytes)
                sb.Append(b.ToString("X2"));
            return sb;
        }

        public virtual Dictionary<string, string> GetPersistanceProperties()
        {
            Tracer.LogEntrance();
            Dictionary<string, string> propertyBag = new Dictionary<string, string>();
            Type attrib = typeof(PersistedPropertyAttribute);
            // Reflects over the runtime type, so persisted properties declared in a subclass are
            // included as well.
            foreach (PropertyInfo info in GetType().GetProperties())
            {
                PersistedPropertyAttribute ppAttr = (PersistedPropertyAttribute)ReflectionHelper.GetAttribute(info, attrib);
                if (ppAttr != null)
                {
                    object val = info.GetValue(this, BindingFlags.GetProperty, null, null, CultureInfo.InvariantCulture);
                    // Null values are left out of the dictionary, so a later Load leaves the
                    // matching property untouched.
                    if (val != null)
                    {
                        string value;
                        if (val.GetType() == typeof(DateTime?))
                        {
                            DateTime? dt = ((DateTime?)val);
                            value = ((DateTime)dt).ToString(dateFormat);
                        }
                        else
                        {
                            value = val.ToString();
                        }
                        propertyBag.Add(info.Name, value);
                    }
                }

            }
            Tracer.LogExit(propertyBag);
            return propertyBag;
        }

        public void Load(LicensePersistenceBase persistenceBase)
        {
            Tracer.LogEntrance(persistenceBase);
            // The store is asked for the entries under ProductName; a null or empty result is
            // treated as a missing license.
            Dictionary<string, string> properties = persistenceBase.GetPersistanceProperties(ProductName);
            if (properties != null && properties.Count > 0)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    // Keys are matched to public properties by exact name; keys with no such
                    // property are skipped silently.
                    PropertyInfo propInfo = GetType().GetProperty(pair.Key);
                    if (propInfo != null)
                    {
                        // Each key is converted and set on its own and a failure is only logged,
                        // so one malformed value does not stop the rest from loading.
                        try
                        {
                            // Check for nullable
                            if (propInfo.PropertyType == typeof(int?))
                            {
                                // int.Parse uses the current culture; a non-numeric value throws
                                // and is logged by the catch below.
                                int intVal = int.Parse(pair.Value);
                                propInfo.SetValue(this, intVal, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                            }
                            else if (propInfo.PropertyType == typeof(DateTime?))
                            {
                                // The saved yyyyMMdd form is tried first with the invariant
                                // culture; anything else falls back to DateTime.Parse under the
                                // current culture.
                                DateTime dtVal = DateTime.TryParseExact(pair.Value, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime saved) ? saved : DateTime.Parse(pair.Value);
                                propInfo.SetValue(this, dtVal, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                            }
                            else if (propInfo.PropertyType == typeof(LicenseType))
                            {
                                // Enum.Parse accepts a member name or its numeric value and is
                                // case-sensitive here.
                                LicenseType ltVal = (LicenseType)Enum.Parse(typeof(LicenseType), pair.Value);
                                propInfo.SetValue(this, ltVal, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                // Any other property type receives the raw string; if the type is
                                // not string, SetValue throws and the value is logged and skipped.
                                propInfo.SetValue(this, pair.Value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception e)
                        {
                            Tracer.Log(e);
                        }
                    }
                }
            }
            else
            {
                LicenseMissingException ex = new LicenseMissingException();
                Tracer.LogExit(ex);
                Tracer.Log("License is missing");
                throw ex;
            }
            Tracer.LogExit();
        }

        public void Save(LicensePersistenceBase persistenceBase)
        {
            Tracer.LogEntrance(persistenceBase);
            persistenceBase.Save(ProductName, ProductDescription, GetPersistanceProperties());
            Tracer.LogExit();
        }

        public bool IsValid()
        {
            bool isValid = IsValid(CustomerName, LicenseType, NumberOfSeats, TrialValidTo, ValidTo, LicenseKey);
            return isValid;
        }

        private bool IsValid(string customerName, LicenseType licenseType, int? numberOfLicenses, DateTime? trialValidTo, DateTime? validTo, string licenseKey)
        {
            Tracer.LogEntrance(customerName, licenseType, numberOfLicenses, trialValidTo, validTo, licenseKey);
            bool isValid = false;
            string licenseKeyStripped = licenseKey;
            // The expected key is rebuilt from the given fields by the subclass; a null or empty
            // stored or expected key always fails.
            string expectedLicenseKey = GenerateLicenseKey(customerName, licenseType, numberOfLicenses, trialValidTo, validTo);
            if (!string.IsNullOrEmpty(licenseKeyStripped) && !string.IsNullOrEmpty(expectedLicenseKey))
            {
                // The comparison ignores case, using the current culture.
                isValid = (string.Compare(licenseKeyStripped, expectedLicenseKey, true) == 0);
            }
            Tracer.LogExit(isValid);
            return isValid;
        }
    }
}
