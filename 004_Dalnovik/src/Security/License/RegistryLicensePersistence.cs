/*
 * Keeps license settings as string values in the local machine hive under
 * RegistryRoot\<product>\License, always in the 64-bit view, through RegistrySettings. Saving
 * rebuilds the key from scratch. Loading reads back only the property names marked
 * PersistedProperty on LicenseBase, and existence is judged by the CustomerName value alone.
 */
namespace Dalnovik.Security.License
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Dalnovik.Diagnostics;
	using Dalnovik.IO;
	using Dalnovik.Reflection;
	using System.Reflection;

	/// <summary>
	/// ILicensePersistence implementation which uses windows registry.
	/// </summary>
	public class RegistryLicensePersistence : ILicensePersistence
	{
		private const string RegistryRoot = @"SOFTWARE\Dalnovik";

		/// <summary>
		/// Save license properties in registry.
		/// </summary>
		/// <param name="productName"></param>
		/// <param name="productDescription"></param>
		/// <param name="properties"></param>
		public void SaveProperties(string productName, string productDescription, Dictionary<string, string> properties)
		{
			Tracer.LogEntrance(productName, productDescription, properties);

			var product = GetProductRegistryPath(productName);

			// Deleting the key first drops values left from an earlier save; any exception from
			// the delete is swallowed so the writes still run.
			try
			{
				RegistrySettings.DeleteKey(Microsoft.Win32.RegistryHive.LocalMachine, product, RegistryRedirectionMode.Windows64To64);
			}
			catch
			{
			}

			foreach (var kvp in properties)
				RegistrySettings.Write(Microsoft.Win32.RegistryHive.LocalMachine, product, kvp.Key, kvp.Value, RegistryRedirectionMode.Windows64To64);

			Tracer.LogExit();
		}

		/// <summary>
		/// Load license properties from registry.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public Dictionary<string, string> LoadProperties(string productName)
		{
			Tracer.LogEntrance(productName);

			var product = GetProductRegistryPath(productName);

			var result = new Dictionary<string, string>();

			// Only names known to LicenseBase are read, so values written under other names are
			// ignored on load.
			foreach (string property in GetLicensePropertyNames())
			{
				var value = RegistrySettings.ReadString(Hive.LocalMachine, product, property, string.Empty, RegistryRedirectionMode.Windows64To64);
				// Missing or empty values are left out, so the matching license properties keep
				// their current values.
				if (!string.IsNullOrEmpty(value))
				{
					result.Add(property, value);
				}
			}

			return Tracer.LogExit(result);
		}

		/// <summary>
		/// Return true if one ore more license properties exist.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public bool Exists(string productName)
		{
			Tracer.LogEntrance(productName);

			var product = GetProductRegistryPath(productName);
			var value = RegistrySettings.ReadString(Hive.LocalMachine, product, LicenseBase.ExistenceCheckProperty, string.Empty, RegistryRedirectionMode.Windows64To64);
			// A missing value reads as the empty default, so false means no CustomerName was saved
			// for this product.
			var result = value != string.Empty;

			Tracer.LogExit(result);

			return result;
		}

		private static IEnumerable<string> GetLicensePropertyNames()
		{
			var parameterAttributeType = typeof(PersistedPropertyAttribute);
			// Reflects over LicenseBase itself, not a derived type, which yields its six
			// attributed properties: CustomerName, LicenseKey, LicenseType, NumberOfSeats, ValidTo
			// and TrialValidTo.
			var result = typeof(LicenseBase).GetProperties().Select(property => new { property, parameterAttribute = (PersistedPropertyAttribute)ReflectionHelper.GetAttribute(property, parameterAttributeType) })
				.Where(a => a.parameterAttribute != null)
				.Select(a => a.property.Name)
				.ToList();
			return result;
		}
		private static string GetProductRegistryPath(string productName)
		{
			// A product named Portal maps to RegistryRoot followed by \Portal\License.
			return string.Format(CultureInfo.InvariantCulture, @"{0}\{1}\License", RegistryRoot, productName);
		}
	}
}
