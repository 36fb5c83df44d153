/*
 * Writes an IDictionarySerialization's dictionary back to the same hive and key the loader reads
 * from. It optionally deletes named legacy values first.
 */
using Microsoft.Win32;
using Dalnovik.IO;
using System;
using System.Collections.Generic;

namespace Dalnovik.Email
{
	/// <summary>
	/// Persists a <see cref="IDictionarySerialization"/> instance to a registry key
	/// </summary>
	public class RegistryDictionarySerializationPersister : RegistryDictionarySerializationLoader, IDictionarySerializationPersister
	{
		public RegistryDictionarySerializationPersister(RegistryHive hive, string registryRoot) : base(hive, registryRoot)
		{
		}

		public void Save(IDictionarySerialization instance, IEnumerable<string> legacyPropertiesToBeRemoved = default(IEnumerable<string>))
		{
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}
			if (legacyPropertiesToBeRemoved != null)
			{
				// Deletion runs before writing, so a name that is both listed here and returned by
				// ToDictionary ends up written.
				foreach (var propertyName in legacyPropertiesToBeRemoved)
				{
					RegistrySettings.DeleteValue(Hive, RegistryRoot, propertyName, RegistryRedirectionMode.Windows64To64);
				}
			}
			foreach (var item in instance.ToDictionary())
			{
				// Values under the key that are not in the dictionary and not listed for removal
				// stay as they were.
				RegistrySettings.Write(Hive, RegistryRoot, item.Key, item.Value, RegistryRedirectionMode.Windows64To64);
			}
		}
	}
}
