/*
 * Internal contract for registry access; every member takes a RegistryHive and a key path, and
 * value members also take a value name.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalnovik.IO
{
    internal interface IRegistryWrapper
    {
        /// <summary>
        /// Returns object, so callers cast to the stored value's type.
        /// </summary>
        object ReadValue(RegistryHive hive, string keyPath, string valueName);
        void WriteValue(RegistryHive hive, string keyPath, string valueName, object value);
        IEnumerable<string> GetSubKeys(RegistryHive hive, string keyPath);
        IEnumerable<string> GetValueNames(RegistryHive hive, string keyPath);
        void DeleteKey(RegistryHive hive, string keyPath);
        void DeleteValue(RegistryHive hive, string keyPath, string valueName);
        bool KeyExists(RegistryHive hive, string keyPath);
    }
}
