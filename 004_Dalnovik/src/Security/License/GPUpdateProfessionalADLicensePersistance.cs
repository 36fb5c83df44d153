namespace Dalnovik.Security.License
{
	using System.Collections.Generic;
	using Dalnovik.Diagnostics;
	using Dalnovik.Net.ActiveDirectory;
	using System.DirectoryServices;

	/// <summary>
	/// ILicensePersistence implementation which uses Active Directory. It can read legacy Caltafen Powershell Extensions license information.
	/// </summary>
	public class GPUpdateProfessionalADLicensePersistance : ADLicensePersistence
	{
		private const string LegacyCompanyName = "Special Operations Software";
		private const string LegacyProductName = "Caltafen Remote Admin";

		/// <summary>
		/// Load license properties
		/// If not found looks in legacy Caltafen Powershell Extensions
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public override Dictionary<string, string> LoadProperties(string productName)
		{
			Tracer.LogEntrance(productName);

			// An empty result means there is no product container, no license container or no
			// parsable value.
			var propertyBag = base.LoadProperties(productName);

			if (propertyBag.Count == 0)
			{
				// The fallback looks under the legacy company and product names and parses them
				// with the same class and attribute rules as current data.
				using (var productContainer = AdProgramDataManager.GetProductContainer(LegacyCompanyName, LegacyProductName))
				{
					if (productContainer != null)
					{
						propertyBag = ParseProductContianer(productContainer);
					}
				}
			}
			return Tracer.LogExit(propertyBag);
		}
	}
}
