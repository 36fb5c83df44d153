/*
 * Wraps registry access by RegistryHive and key path. It reads and writes named values, lists
 * subkeys and value names, deletes keys and tests whether a key exists. It takes the framework's
 * RegistryHive, not this library's Hive enum.
 */
namespace Dalnovik.IO
{
    using System.Collections.Generic;

    using Microsoft.Win32;

    internal interface IRegistryWrapper
    {
        /// <summary>
        /// The value comes back as object, so the caller casts it to the stored type.
        /// </summary>
        object ReadValue(RegistryHive hive, string keyPath, string valueName);

        void WriteValue(RegistryHive hive, string keyPath, string valueName, object value);

        IEnumerable<string> GetSubKeys(RegistryHive hive, string keyPath);

        IEnumerable<string> GetValueNames(RegistryHive hive, string keyPath);

        void DeleteKey(RegistryHive hive, string keyPath);

        bool KeyExists(RegistryHive hive, string keyPath);
    }
}
