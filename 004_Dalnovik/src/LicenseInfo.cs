using Dalnovik.Diagnostics;

namespace Dalnovik
{
    /// <summary>
    /// Class LicenseInfo.
    /// </summary>
    public class LicenseInfo
    {

        /// <summary>
        /// Gets or sets the name of the customer.
        /// </summary>
        /// <value>The name of the customer.</value>
        [PersistedProperty]
        public string CustomerName { get; set; }
        /// <summary>
        /// Gets or sets the license key.
        /// </summary>
        /// <value>The license key.</value>
        [PersistedProperty]
        public string LicenseKey { get; set; }
        /// <summary>
        /// Gets or sets the type of the license.
        /// </summary>
        /// <value>The type of the license.</value>
        [PersistedProperty]
        public LicenseType LicenseType { get; set; }
        /// <summary>
        /// Gets or sets the number of seats.
        /// </summary>
        /// <value>The number of seats.</value>
        [PersistedProperty]
        public long? NumberOfSeats { get; set; }
        /// <summary>
        /// Gets or sets the valid to.
        /// </summary>
        /// <value>The valid to.</value>
        [PersistedProperty]
        public System.DateTime? ValidTo { get; set; }
        /// <summary>
        /// Gets or sets the trial valid to.
        /// </summary>
        /// <value>The trial valid to.</value>
        [PersistedProperty]
        public System.DateTime? TrialValidTo { get; set; }

        /// <summary>
        /// Loads the specified persister.
        /// </summary>
        /// <param name="persister">The persister.</param>
        /// <returns>LicenseInfo.</returns>
        public static LicenseInfo Load(IPropertyBagPersister persister)
        {
            var result = new LicenseInfo();
            var properties = persister.LoadProperties();

            // Keys with no matching property on LicenseInfo are skipped here, including
            // NumberOfLicenses.
            PropertyBagController.SetProperties(result, properties);


            // A stored NumberOfSeats always wins. NumberOfLicenses is read only when NumberOfSeats
            // is absent.
            if (!result.NumberOfSeats.HasValue && properties.ContainsKey("NumberOfLicenses"))
            {
                // int.Parse throws on text that is not a whole number within int range.
                result.NumberOfSeats = int.Parse(properties["NumberOfLicenses"]);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified persister.
        /// </summary>
        /// <param name="persister">The persister.</param>
        public void Save(IPropertyBagPersister persister)
        {
            // Only [PersistedProperty] members with non-null values are written, so
            // NumberOfLicenses is never written back.
            var properties = PropertyBagController.GetProperties(this);
            persister.SaveProperties(properties);
        }

    }
}
