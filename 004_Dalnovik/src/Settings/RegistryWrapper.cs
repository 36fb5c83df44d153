using Microsoft.Win32;

namespace Dalnovik.Settings
{
    /// <summary>
    /// Registry helpers of the installers and the GUI persistence.
    /// </summary>
    public static class RegistryWrapper
    {
        /// <summary>
        /// Opens <paramref name="subKey"/> below <paramref name="parent"/> for writing, creating it
        /// and the keys above it when missing.
        /// </summary>
        public static RegistryKey CreateOrOpenSubKey(RegistryKey parent, string subKey)
        {
            return parent.CreateSubKey(subKey);
        }

        /// <summary>
        /// Deletes <paramref name="subKey"/> of <paramref name="parent"/> with everything below it;
        /// a missing key is no error.
        /// </summary>
        public static void DeleteSubKeyTree(RegistryKey parent, string subKey)
        {
            parent.DeleteSubKeyTree(subKey, false);
        }

        /// <summary>
        /// Writes a bool as the DWORD 1 or 0.
        /// </summary>
        public static void WriteBool(RegistryKey key, string valueName, bool value)
        {
            key.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Writes a value under HKEY_CURRENT_USER\<paramref name="keyPath"/>.
        /// </summary>
        public static void SetUserRegistryValue(string keyPath, string valueName, object value)
        {
            using (var key = CreateOrOpenSubKey(Registry.CurrentUser, keyPath))
            {
                key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// Reads a value from HKEY_CURRENT_USER\<paramref name="keyPath"/>, else from
        /// HKEY_LOCAL_MACHINE\<paramref name="keyPath"/>, else returns the default.
        /// </summary>
        public static object GetRegistryValueFromUserOrMachine(string keyPath, string valueName, object defaultValue)
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var key = root.OpenSubKey(keyPath))
                {
                    var value = key == null ? null : key.GetValue(valueName);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return defaultValue;
        }
    }
}
