/*
 * Stores and reads product license key/value pairs in Active Directory, under a "License" child
 * container of a per-product container found or created by AdProgramDataManager. The object class
 * and attribute used for the license container depend on whether the current forest runs in
 * Windows 2000 mode, which is looked up once per instance and then cached. SaveProperties writes
 * each pair as one "[key]value" string in a multi-valued attribute, and ParseProductContianer
 * splits those strings back into a dictionary for LoadProperties and for subclasses.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Text.RegularExpressions;
using Dalnovik.Diagnostics;
using Dalnovik.Net.ActiveDirectory;

namespace Dalnovik.Security.License
{
  public class ADLicensePersistence : ILicensePersistence
  {
    private const string LegacyLicenseInformationAttributeName = "extensionName";
    private const string LegacyLicenseObjectClassName = "classStore";
    private const string LicenseContainerName = "License";
    private const string LicenseInformationAttributeName = "msDS-Settings";
    private const string LicenseObjectClassName = "msDS-App-Configuration";

    /// <summary>
    /// Null until IsLegacyDomain is first read; after that it holds the cached result, so the
    /// forest is queried at most once per instance.
    /// </summary>
    private bool? _isLegacyDomain;
    private bool IsLegacyDomain
    {
      get
      {
        if (!_isLegacyDomain.HasValue)
        {
          Forest forest = Forest.GetCurrentForest();
          // Only a forest in Windows 2000 mode counts as legacy; that selects the
          // classStore/extensionName pair instead of msDS-App-Configuration/msDS-Settings.
          _isLegacyDomain = forest.ForestMode == ForestMode.Windows2000Forest;
        }
        return _isLegacyDomain.Value;
      }
    }

    private string StoreClassName
    {
      get
      {
        return IsLegacyDomain ? LegacyLicenseObjectClassName : LicenseObjectClassName;
      }
    }

    internal string StoreAttributeName
    {
      get
      {
        return IsLegacyDomain ? LegacyLicenseInformationAttributeName : LicenseInformationAttributeName;
      }
    }

    public void SaveProperties(string productName, string productDescription, Dictionary<string, string> propertyBag)
    {
      Tracer.LogEntrance(productName, productDescription, propertyBag);
      using (DirectoryEntry productFolder = AdProgramDataManager.GetOrCreateProductContainer(productName, productDescription))
      using (DirectoryEntry dir = AdProgramDataManager.CreateChildContainer(productFolder, LicenseContainerName, StoreClassName, "License information"))
      {
        PropertyValueCollection pvc = dir.Properties[StoreAttributeName];
        // Clearing first makes the stored set replace whatever was saved before, rather than
        // merging with it.
        pvc.Clear();
        foreach (KeyValuePair<string, string> kvp in propertyBag)
        {
          // For example, key "Seats" with value "10" is stored as "[Seats]10".
          pvc.Add(string.Format(CultureInfo.InvariantCulture, "[{0}]{1}", kvp.Key, kvp.Value));
        }
        dir.CommitChanges();
      }
      Tracer.LogExit();
    }

    /// <summary>
    /// Returns an empty dictionary, not null, when no product container exists, so callers can test
    /// Count.
    /// </summary>
    public virtual Dictionary<string, string> LoadProperties(string productName)
    {
      Tracer.LogEntrance(productName);
      Dictionary<string, string> licenseKeyValues = new Dictionary<string, string>();
      using (DirectoryEntry productContainer = AdProgramDataManager.GetProductContainer(productName))
      {
        if (productContainer != null)
        {
          licenseKeyValues = ParseProductContianer(productContainer);
        }
      }
      Tracer.LogExit(licenseKeyValues);
      return licenseKeyValues;
    }

    internal Dictionary<string, string> ParseProductContianer(DirectoryEntry productContainer)
    {
      Dictionary<string, string> licenseKeyValues = new Dictionary<string, string>();
      using (DirectoryEntry licenseContainer = AdProgramDataManager.GetChildContainer(productContainer, LicenseContainerName, StoreClassName))
      {
        if (licenseContainer != null)
        {
          // Every value of the multi-valued attribute is one stored pair.
          foreach (object properties in licenseContainer.Properties[StoreAttributeName])
          {
            // The greedy key group ends at the last "]" that still leaves at least one character,
            // so "[Seats]10" gives key "Seats" and value "10", while an entry with an empty value
            // does not match and is skipped.
            Regex kvp = new Regex(@"\[(?'key'.+)\](?'value'.+)");
            MatchCollection mc = kvp.Matches(properties.ToString());
            if (mc.Count == 1)
            {
              string key = mc[0].Groups["key"].Value;
              string value = mc[0].Groups["value"].Value;
              // Add throws if two stored entries carry the same key.
              licenseKeyValues.Add(key, value);
            }
          }
        }
      }
      return licenseKeyValues;
    }

    public bool Exists(string productName)
    {
      Tracer.LogEntrance(productName);
      bool result = false;
      using (DirectoryEntry productContainer = AdProgramDataManager.GetProductContainer(productName))
      {
        if (productContainer != null)
        {
          using (DirectoryEntry licenseContainer = AdProgramDataManager.GetChildContainer(productContainer, LicenseContainerName, StoreClassName))
          {
            // Exists is true only when both the product container and its License child are found.
            result = licenseContainer != null;
          }
        }
      }
      Tracer.LogExit(result);
      return result;
    }
  }
}
