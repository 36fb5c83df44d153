/*
 * Reads values under a registry key into a string dictionary and passes it to an
 * IDictionarySerialization through FromDictionary. Each value is read as a string first and, if
 * that fails with a format error, as an integer.
 */
using Microsoft.Win32;
using Dalnovik.IO;
using System;
using System.Collections.Generic;

namespace Dalnovik.Email
{
	/// <summary>
	/// Loads an <see cref="IDictionarySerialization"/> instance from a registry key
	/// </summary>
	public class RegistryDictionarySerializationLoader : IDictionarySerializationLoader
    {
		protected readonly RegistryHive Hive;
		protected readonly string RegistryRoot;

		public RegistryDictionarySerializationLoader(RegistryHive hive, string registryRoot)
		{
			if (string.IsNullOrEmpty(registryRoot))
			{
				throw new ArgumentNullException("registryRoot");
			}
			// Only these two hives are accepted because Load maps Hive onto the two Dalnovik.IO
			// hives.
			if (hive != RegistryHive.LocalMachine && hive != RegistryHive.CurrentUser)
			{
				throw new ArgumentException("Invalid registry hive. Only LocalMachine and CurrentUser is supported.", "hive");
			}
			Hive = hive;
		    RegistryRoot = registryRoot;
		}

		public void Load(IDictionarySerialization instance, IDictionary<string, string> propertyNameTranslations = default(IDictionary<string, string>))
		{
			var dictionary = new Dictionary<string, string>();
			var ioHive = (Hive == RegistryHive.LocalMachine) ? Dalnovik.IO.Hive.LocalMachine : Dalnovik.IO.Hive.CurrentUser;
			foreach (var valueName in RegistrySettings.GetValueNames(Hive, RegistryRoot, RegistryRedirectionMode.Windows64To64))
			{
				// A value name found in the translations is stored under the translated property
				// name, otherwise under its own name.
				var propertyName = 
					propertyNameTranslations != null && propertyNameTranslations.ContainsKey(valueName) 
						? propertyNameTranslations[valueName] 
						: valueName;
				
				// If two value names map to the same property, the first one enumerated wins and
				// the later one is skipped.
				if (dictionary.ContainsKey(propertyName)) continue;
				
				try
				{
					var value = RegistrySettings.ReadString(ioHive, RegistryRoot, valueName, null, RegistryRedirectionMode.Windows64To64);

					if (value != null)
					{
						dictionary.Add(propertyName, value);
					}
				}
				catch (RegistryValueFormatException)
				{
					try
					{
						// int.MinValue is the default passed in, so a missing value or a stored
						// int.MinValue is left out.
						var intVal = RegistrySettings.ReadInt(ioHive, RegistryRoot, valueName, int.MinValue, RegistryRedirectionMode.Windows64To64);
						if (intVal == int.MinValue) continue;
						var value = intVal.ToString();
						dictionary.Add(propertyName, value);
					}
					catch (RegistryValueFormatException)
					{
						// A value that is neither string nor integer is skipped rather than
						// failing the whole load.
						continue;
					}
				}
			}
			instance.FromDictionary(dictionary);
		}
	}
}
