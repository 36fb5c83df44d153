/*
 * Stores and reads a product's license settings in Active Directory as the values of one
 * multi-valued attribute on a "License" child container under the product container that
 * AdProgramDataManager locates or creates. SaveProperties writes each setting as a "[key]value"
 * string. ParseProductContianer splits them back with a regex and is shared by LoadProperties and
 * derived classes. The object class and attribute names depend on the forest mode, which
 * IsLegacyDomain reads once and caches, so saving and loading in the same forest use the same
 * pair.
 */
namespace Dalnovik.Security.License
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text.RegularExpressions;
	using Dalnovik.Diagnostics;
	using Dalnovik.Net.ActiveDirectory;
	using System.DirectoryServices.ActiveDirectory;
	using System.DirectoryServices;

	/// <summary>
	/// License persistence to Active Directory
	/// </summary>
	public class ADLicensePersistence : ILicensePersistence
	{
		private const string LegacyLicenseInformationAttributeName = "extensionName";
		private const string LegacyLicenseObjectClassName = "classStore";
		private const string LicenseContainerName = "License";
		private const string LicenseInformationAttributeName = "msDS-Settings";
		private const string LicenseObjectClassName = "msDS-App-Configuration";

		/// <summary>
		/// Null until IsLegacyDomain is first read; afterwards it holds the cached forest check for
		/// the life of this instance.
		/// </summary>
		private bool? _isLegacyDomain;

		private bool IsLegacyDomain
		{
			get
			{
				if (_isLegacyDomain == null)
				{
					var forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
					// Only a forest in Windows 2000 mode selects the legacy class and attribute
					// names; any later mode uses the msDS names.
					_isLegacyDomain = forest.ForestMode == ForestMode.Windows2000Forest;
				}
				return _isLegacyDomain.Value;
			}
		}

		private string StoreClassName
		{
			get { return IsLegacyDomain ? LegacyLicenseObjectClassName : LicenseObjectClassName; }
		}

		internal string StoreAttributeName
		{
			get { return IsLegacyDomain ? LegacyLicenseInformationAttributeName : LicenseInformationAttributeName; }
		}

		/// <summary>
		/// Save properties in License class in Active Directory.
		/// If exist, clear license existing information.
		/// </summary>
		/// <param name="productName"></param>
		/// <param name="productDescription"></param>
		/// <param name="propertyBag"></param>
		public void SaveProperties(string productName, string productDescription, Dictionary<string, string> propertyBag)
		{
			Tracer.LogEntrance(productName, productDescription, propertyBag);
			using (var productContainer = AdProgramDataManager.GetOrCreateProductContainer(productName, productDescription))
			using (var licenseContainer = AdProgramDataManager.CreateChildContainer(productContainer, LicenseContainerName, StoreClassName, "License information"))
			{
				// Clearing every value before adding replaces the stored set instead of merging
				// it, so keys absent from propertyBag disappear after the commit.
				var properties = licenseContainer.Properties[StoreAttributeName];
				properties.Clear();
				foreach (var kvp in propertyBag)
				{
					// For example, key CustomerName with value Acme is stored as
					// "[CustomerName]Acme".
					properties.Add(string.Format(CultureInfo.InvariantCulture, "[{0}]{1}", kvp.Key, kvp.Value));
				}
				licenseContainer.CommitChanges();
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Load License information from Active Directory.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public virtual Dictionary<string, string> LoadProperties(string productName)
		{
			Tracer.LogEntrance(productName);
			var propertyBag = new Dictionary<string, string>();

			using (var productContainer = AdProgramDataManager.GetProductContainer(productName))
			{
				if (productContainer != null)
				{
					// A product container without a License child also yields an empty dictionary.
					propertyBag = ParseProductContianer(productContainer);
				}
			}

			Tracer.LogExit(propertyBag);
			return propertyBag;
		}

		internal Dictionary<string, string> ParseProductContianer(DirectoryEntry productContainer)
		{
			var propertyBag = new Dictionary<string, string>();

			using (var licenseContainer = AdProgramDataManager.GetChildContainer(productContainer, LicenseContainerName, StoreClassName))
			{
				if (licenseContainer != null)
				{
					foreach (var test in licenseContainer.Properties[StoreAttributeName])
					{
						// The key group is greedy, so "[A]b]c" gives key "A]b" and value "c"; an
						// entry with nothing after the bracket does not match and is skipped.
						var regex = new Regex(@"\[(?'key'.+)\](?'value'.+)");
						var matches = regex.Matches(test.ToString());
						if (matches.Count == 1)
						{
							var key = matches[0].Groups["key"].Value;
							var value = matches[0].Groups["value"].Value;
							// A key stored twice makes Add throw ArgumentException.
							propertyBag.Add(key, value);
						}
					}
				}
			}
			return propertyBag;
		}

		/// <summary>
		/// Return if product alredy have license information in Active Directory
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public bool Exists(string productName)
		{
			Tracer.LogEntrance(productName);
			bool exists = false;
			using (var productContainer = AdProgramDataManager.GetProductContainer(productName))
			{
				if (productContainer != null)
				{
					using (var licenseContainer = AdProgramDataManager.GetChildContainer(productContainer, LicenseContainerName, StoreClassName))
					{
						// True only when both the product container and its License child of the
						// current class are found; the attribute values are not inspected.
						exists = licenseContainer != null;
					}
				}
			}

			Tracer.LogExit(exists);

			return exists;
		}
	}
}
