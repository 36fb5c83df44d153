/*
 * Reads license data like its base class, but when the product's own container yields no pairs it
 * falls back to a product container under a fixed legacy company and product name. The fallback
 * reuses the base parser, so both locations share the same class, attribute and "[key]value"
 * format.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Dalnovik.Diagnostics;
using Dalnovik.Net.ActiveDirectory;

namespace Dalnovik.Security.License
{
  public class GPUpdateProfessionalADLicensePersistance : ADLicensePersistence
  {
    private const string LegacyCompanyName = "Special Operations Software";
    private const string LegacyProductName = "Caltafen Remote Admin";

    public override Dictionary<string, string> LoadProperties(string productName)
    {
      Tracer.LogEntrance(productName);
      Dictionary<string, string> licenseKeyValues = base.LoadProperties(productName);
      // An empty result also covers a product container that exists but holds no parsable entries,
      // so the legacy location is read in that case too.
      if (licenseKeyValues.Count == 0)
      {
        using (DirectoryEntry productContainer = AdProgramDataManager.GetProductContainer(LegacyCompanyName, LegacyProductName))
        {
          if (productContainer != null)
          {
            licenseKeyValues = ParseProductContianer(productContainer);
          }
        }
      }
      return Tracer.LogExit(licenseKeyValues);
    }
  }
}
