using System;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using Dalnovik.IO;
using Dalnovik.Diagnostics;
using Dalnovik.Reflection;
using Microsoft.Win32;
using Dalnovik.Framework.Extensions;

namespace Dalnovik.Security.License
{
	///<summary>
	/// Handles persisting/reading the license properties in the registry.
	///</summary>
	public class RegistryLicensePersistence : ILicensePersistence
	{
		/// <summary>
		/// Each product is stored in HKLM under SOFTWARE\Dalnovik\&lt;ProductName&gt;\License.
		/// </summary>
		private const string RegistryRoot = @"SOFTWARE\Dalnovik";

		///<summary>
		/// Replaces the license values stored in the registry for the product with the given properties.
		///</summary>
		public void SaveProperties(string productName, string productDescription, Dictionary<string, string> properties)
		{
			Tracer.LogEntrance(productName, productDescription, properties);
			string key = GetProductRegistryPath(productName);

			try
			{
				// The whole key is removed first, so properties missing from the dictionary are
				// cleared rather than kept.
				RegistrySettings.DeleteKey(RegistryHive.LocalMachine, key, true);
			}
			catch
			{
				// No reason no fail because no existing license key was not found.
			}

			foreach (KeyValuePair<string, string> keyValuePair in properties)
			{
				RegistrySettings.Write(RegistryHive.LocalMachine, key, keyValuePair.Key, keyValuePair.Value, true);
			}
			Tracer.LogExit();
		}

        ///<summary>
		/// Reads the license values stored in the registry for the product into a Dictionary of strings.
		///</summary>
		public Dictionary<string, string> LoadProperties(string productName)
		{
			Tracer.LogEntrance(productName);
			string registryPath = GetProductRegistryPath(productName);
			Dictionary<string, string> properties = new Dictionary<string, string>();
			// Only property names declared on LicenseBase are read. Empty values are treated as
			// absent.
			foreach (string licensePropertyName in GetLicensePropertyNames())
			{
				string value = RegistrySettings.ReadString(Dalnovik.IO.Hive.LocalMachine, registryPath, licensePropertyName, String.Empty, true);
				if (!String.IsNullOrEmpty(value))
				{
					properties.Add(licensePropertyName, value);
				}
			}

			Tracer.LogExit(properties);
			return properties;
		}

		///<summary>
		/// Checks if the registry has any license stored for the product.
		///</summary>
		public bool Exists(string productName)
		{
            Tracer.LogEntrance(productName);
			string registryPath = GetProductRegistryPath(productName);
			// The presence of CustomerName alone decides; no other value is checked.
			var existanceCheckLicenseValue = RegistrySettings.ReadString(Dalnovik.IO.Hive.LocalMachine, registryPath, LicenseBase.ExistenceCheckProperty, String.Empty, true);
            var result = (existanceCheckLicenseValue != String.Empty);
            Tracer.LogExit(result);
            return result;
		}

		static IEnumerable<string> GetLicensePropertyNames()
		{
			List<string> propertyNames = new List<string>();
			Type persistedPropertyAttributeType = typeof(PersistedPropertyAttribute);

			foreach (PropertyInfo properyInfo in typeof(LicenseBase).GetProperties())
			{
				PersistedPropertyAttribute persistedPropertyAttribute = (PersistedPropertyAttribute)ReflectionHelper.GetAttribute(properyInfo, persistedPropertyAttributeType);
				if (persistedPropertyAttribute != null)
				{
					propertyNames.Add(properyInfo.Name);
				}
			}
			return propertyNames;
		}

		static string GetProductRegistryPath(string productName)
		{
			// Example: 'Caltafen Deploy' maps to SOFTWARE\Dalnovik\Caltafen Deploy\License.
			return String.Format(CultureInfo.InvariantCulture, @"{0}\{1}\License", RegistryRoot, productName);
		}
	}
}
