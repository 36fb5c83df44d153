using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalnovik.IO
{
    /// <summary>
    /// Registry access with the redirection rules that Windows applies to this process.
    /// </summary>
    internal class RegistryWrapperDefault : IRegistryWrapper
    {
        /// <summary>
        /// The registry view the keys are opened in.
        /// </summary>
        protected virtual RegistryView View
        {
            get { return RegistryView.Default; }
        }

        /// <summary>
        /// Null when the key is missing.
        /// </summary>
        protected RegistryKey OpenKey(RegistryHive hive, string keyPath, bool writable)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, View))
            {
                return baseKey.OpenSubKey(keyPath, writable);
            }
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public object ReadValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = OpenKey(hive, keyPath, false))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        /// <summary>
        /// Creates the key when it is missing; a null value removes the value.
        /// </summary>
        public void WriteValue(RegistryHive hive, string keyPath, string valueName, object value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, View))
            using (var key = baseKey.CreateSubKey(keyPath))
            {
                if (value == null)
                    key.DeleteValue(valueName, false);
                else
                    key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// Null when the key is missing.
        /// </summary>
        public IEnumerable<string> GetSubKeys(RegistryHive hive, string keyPath)
        {
            using (var key = OpenKey(hive, keyPath, false))
            {
                return key == null ? null : key.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Null when the key is missing.
        /// </summary>
        public IEnumerable<string> GetValueNames(RegistryHive hive, string keyPath)
        {
            using (var key = OpenKey(hive, keyPath, false))
            {
                return key == null ? null : key.GetValueNames();
            }
        }

        /// <summary>
        /// Deletes the key with its subkeys; a missing key is no error.
        /// </summary>
        public void DeleteKey(RegistryHive hive, string keyPath)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, View))
            {
                baseKey.DeleteSubKeyTree(keyPath, false);
            }
        }

        /// <summary>
        /// A missing key or value is no error.
        /// </summary>
        public void DeleteValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = OpenKey(hive, keyPath, true))
            {
                if (key != null)
                {
                    key.DeleteValue(valueName, false);
                }
            }
        }

        public bool KeyExists(RegistryHive hive, string keyPath)
        {
            using (var key = OpenKey(hive, keyPath, false))
            {
                return key != null;
            }
        }
    }
}
