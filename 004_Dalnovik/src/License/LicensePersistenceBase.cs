/*
 * Provides two stores for the flat name-to-value dictionaries that LicenseBase saves and loads,
 * keyed by product name. The Active Directory store keeps each pair as a "[key]value" string in
 * the msDS-Settings attribute of a CN=License object under the product's container, which
 * ProgramData creates on save. The INI store writes each pair as a key in a section named after
 * the product, and reading requires the file to exist.
 */
using System;
using System.Collections.Generic;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;
using Dalnovik.Net.ActiveDirectory;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.Globalization;
using Dalnovik.Settings;
using System.IO;

namespace Dalnovik.License
{
    /// <summary>
    /// A store maps a product name to a flat string dictionary; Save writes it and
    /// GetPersistanceProperties returns it, while LicenseBase handles conversion to typed
    /// properties.
    /// </summary>
    public abstract class LicensePersistenceBase
    {
        public abstract void Save(string productName, string productDescription, Dictionary<string, string> properties);
        public abstract Dictionary<string, string> GetPersistanceProperties(string productName);
    }
    public class ADLicensePersistance : LicensePersistenceBase
    {
        private const string LicenseContainerClassName = "msDS-App-Configuration";
        private const string LicenseInformationContainerClassName = "msDS-Settings";

        public override void Save(string productName, string productDescription, Dictionary<string, string> propertyBag)
        {
            Tracer.LogEntrance(productName, productDescription, propertyBag);
            ProgramData prodData = new ProgramData(productName);
            prodData.CreateProductContainer(productDescription);

            using (DirectoryEntry productDataContainer = prodData.GetProductDataContainer())
            {
                DirectoryEntry licenseEntry = null;
                try
                {
                    // If the lookup throws, licenseEntry stays null and a new entry is created
                    // below. If the entry is found, its old settings are cleared and committed
                    // first so stale keys do not remain.
                    licenseEntry = productDataContainer.Children.Find("CN=License", LicenseContainerClassName);
                    licenseEntry.Properties[LicenseInformationContainerClassName].Clear();
                    licenseEntry.CommitChanges();
                }
                catch
                {
                    // not found, we create it
                }

                if (licenseEntry == null)
                {
                    // The new entry is committed before the description is added, then committed
                    // again.
                    licenseEntry = productDataContainer.Children.Add("CN=License", LicenseContainerClassName);
                    licenseEntry.CommitChanges();
                    licenseEntry.Properties["description"].Add("License information");
                    licenseEntry.CommitChanges();
                }

                using (DirectoryEntry licenseContainer = licenseEntry)
                {
                    PropertyValueCollection licenseInformation = licenseEntry.Properties[LicenseInformationContainerClassName];
                    foreach (KeyValuePair<string, string> pair in propertyBag)
                    {
                        // Each pair becomes one value of the multi-valued attribute, so
                        // CustomerName with Acme is stored as [CustomerName]Acme; every Add is
                        // committed separately.
                        licenseInformation.Add(String.Format("[{0}]{1}", pair.Key, pair.Value));
                        licenseEntry.CommitChanges();
                    }
                }
            }
            Tracer.LogExit();
        }

        public override Dictionary<string, string> GetPersistanceProperties(string productName)
        {
            Tracer.LogEntrance(productName);
            Dictionary<string, string> propertyBag = null;

            ProgramData prodData = new ProgramData(productName);
            using (DirectoryEntry productDataContainer = prodData.GetProductDataContainer())
            {
                // A null product container returns null, which Load treats as a missing license; a
                // container without a License entry returns an empty dictionary.
                if (productDataContainer != null)
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(productDataContainer))
                    {
                        searcher.Filter = String.Format(CultureInfo.InvariantCulture, "(&(objectCategory={0})(cn=License))", LicenseContainerClassName);
                        // The subtree scope also finds a License entry below the product
                        // container, and FindOne keeps only the first match.
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.PropertiesToLoad.Add(LicenseInformationContainerClassName);
                        SearchResult licRes = searcher.FindOne();
                        propertyBag = new Dictionary<string, string>();
                        if (licRes != null)
                        {
                            foreach (var key in licRes.Properties[LicenseInformationContainerClassName])
                            {
                                try
                                {
                                    // The key group is greedy, so [a]b]c gives key a]b and value
                                    // c. A value with nothing after the bracket does not match and
                                    // is dropped.
                                    Regex r = new Regex(@"\[(?'key'.+)\](?'value'.+)");
                                    var matchedGroups = r.Matches(key.ToString());
                                    if (matchedGroups.Count == 1)
                                    {
                                        string k = matchedGroups[0].Groups["key"].Value;
                                        string v = matchedGroups[0].Groups["value"].Value;
                                        // A repeated key makes Add throw; the catch logs it and
                                        // the first value is kept.
                                        propertyBag.Add(k, v);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Tracer.Log(ex);
                                }
                            }
                        }
                    }
                }
            }

            Tracer.LogExit(propertyBag);
            return propertyBag;
        }
    }//class

    public class IniFileLicensePersistance : LicensePersistenceBase
    {
        private readonly string fileName;

        public IniFileLicensePersistance(string fileName)
        {
            Tracer.LogEntrance(fileName);
            this.fileName = fileName;
            Tracer.LogExit();
        }

        public override void Save(string productName, string productDescription, Dictionary<string, string> properties)
        {
            Tracer.LogEntrance(productName, productDescription, properties);
            foreach (KeyValuePair<string, string> pair in properties)
            {
                // A new IniFile is created for each pair, which is written as a key in the section
                // named after the product.
                new IO.IniFile(fileName).Write(productName, pair.Key, pair.Value);
            }
            Tracer.LogExit();
        }

        public override Dictionary<string, string> GetPersistanceProperties(string productName)
        {
            Tracer.LogEntrance(productName);
            Dictionary<string, string> propertyBag = null;

            if (File.Exists(fileName))
            {
                // The product name is the section name; a missing file throws
                // LicenseMissingException instead of returning null.
                propertyBag = new IO.IniFile(fileName).GetSection(productName);
            }
            else
            {
                LicenseMissingException ex = new LicenseMissingException("Could not find license file " + fileName);
                Tracer.LogExit(ex);
                throw ex;
            }
            Tracer.LogExit(propertyBag);
            return propertyBag;
        }
    }
}
