/*
 * Holds a license's fields and moves them to and from a persister as a string dictionary. Load
 * fills a new instance from whatever keys the persister returns, then applies a fallback for a
 * legacy seat-count key. Save turns the properties marked PersistedProperty into strings and
 * passes them to the persister.
 */
using Dalnovik;
using System;
using System.Collections.Generic;

namespace Dalnovik
{
    public class LicenseInfo
    {
        [PersistedProperty]
        public string CustomerName 
        { 
            get;
            set;
        }


        [PersistedProperty]
        public string LicenseKey
        { 
            get; 
            set;
        }


        [PersistedProperty]
        public LicenseType LicenseType 
        {
            get; 
            set;
        }


        [PersistedProperty]
        public long? NumberOfSeats
        {
            get;
            set;
        }

       
        [PersistedProperty]
        public DateTime? ValidTo
        {
            get;
            set;
        }


        [PersistedProperty]
        public DateTime? TrialValidTo
        {
            get;
            set;
        }


        public static LicenseInfo Load(IPropertyBagPersister persister)
        {
             LicenseInfo license = new LicenseInfo();
             IDictionary<string, string> properties = persister.LoadProperties();
             PropertyBagController.SetProperties(license, properties);


            // Due to an error in the management tools, the number of licenses were saved under another property name.
            // This ensures legacy support for keys with errornously named license properties.
            if(license.NumberOfSeats == null && properties.ContainsKey("NumberOfLicenses") == true)
            {
                // This runs only when the regular NumberOfSeats key gave no value. int.Parse
                // throws on a non-numeric legacy value, and the parsed int widens to long?.
                license.NumberOfSeats = int.Parse(properties["NumberOfLicenses"]);
            }

            return license;
        }


        public void Save(IPropertyBagPersister persister)
        {
            IDictionary<string, string> properties = PropertyBagController.GetProperties(this);
            persister.SaveProperties(properties);
        }
    }
}
