namespace Dalnovik.IO
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    /// <summary>
    /// A utility class for read and write values to and from the windows registry.
    /// </summary>
    public static class RegistrySettings
    {
        /// <summary>
        /// Reads a registry value and returns it as the generic, specified type.
        /// </summary>
        /// <typeparam name="T">The expected return type.</typeparam>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="keyPath">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        public static T Read<T>(Hive hive, string keyPath, string valueName, T defaultValue)
        {
            // Missing values return defaultValue, and the normal registry view is used.
            return Read(hive, keyPath, valueName, defaultValue, false, false);
        }

        /// <summary>
        /// Reads a registry value and returns it as the generic, specified type.
        /// </summary>
        /// <typeparam name="T">The expected return type.</typeparam>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="keyPath">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>
        /// The requested registry value or the default value if the value 
        /// could not be loaded for some reason.
        /// </returns>
        /// <exception cref="RegistryValueFormatException">Thrown if the value was read from the registry but could not be cast to the requested generic type.</exception>
        public static T Read<T>(Hive hive, string keyPath, string valueName, T defaultValue, bool bypass64BitRedirection)
        {
            // Same as the overload above, but bypass64BitRedirection selects the wrapper that
            // opens the other registry view.
            return Read(hive, keyPath, valueName, defaultValue, false, bypass64BitRedirection);
        }

        /// <summary>
        /// Reads an integer registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueMissingException">Thrown if the value does not exist.</exception>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an integer.</exception>
        public static int ReadInt(Hive hive, string registryRoot, string valueName)
        {
            // No default. A missing value throws RegistryValueMissingException, and a non-int
            // value throws RegistryValueFormatException. The 0 passed here is never returned.
            return Read(hive, registryRoot, valueName, 0, true, false);
        }

        /// <summary>
        /// Reads an integer registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueMissingException">Thrown if the value does not exist.</exception>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an integer.</exception>
        public static int ReadInt(Hive hive, string registryRoot, string valueName, bool bypass64BitRedirection)
        {
            // Same missing/format rules as the overload above, with the registry view chosen by
            // bypass64BitRedirection.
            return Read(hive, registryRoot, valueName, 0, true, bypass64BitRedirection);
        }

        /// <summary>
        /// Reads an integer registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        public static int ReadInt(Hive hive, string registryRoot, string valueName, int defaultValue)
        {
            // A missing value returns defaultValue; a value that is not an int still throws
            // RegistryValueFormatException.
            return Read(hive, registryRoot, valueName, defaultValue, false, false);
        }

        /// <summary>
        /// Reads an integer registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">The default value to return if the value could not be read.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value or the default value if the value could not be loaded for some reason.</returns>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an integer.</exception>
        public static int ReadInt(Hive hive, string registryRoot, string valueName, int defaultValue, bool bypass64BitRedirection)
        {
            // Missing values return defaultValue. The registry view is chosen by
            // bypass64BitRedirection, and non-int values throw RegistryValueFormatException.
            return Read(hive, registryRoot, valueName, defaultValue, false, bypass64BitRedirection);
        }

        /// <summary>
        /// Reads a boolean registry value. A registry value with <c>false</c> must be encoded as DWORD 0 and 
        /// a registry value with <c>true</c> as DWORD 1.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an integer.</exception>
        public static bool ReadBool(Hive hive, string registryRoot, string valueName)
        {
            // A missing value reads as false. Unlike ReadInt without a default, no exception is
            // thrown for a missing value.
            return ReadBool(hive, registryRoot, valueName, false, false);
        }

        /// <summary>
        /// Reads a boolean registry value. A registry value with <c>false</c> must be encoded as DWORD 0 and 
        /// a registry value with <c>true</c> as DWORD 1.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <returns>
        /// The requested registry value or the default value if the value 
        /// could not be loaded for some reason.
        /// </returns>
        public static bool ReadBool(Hive hive, string registryRoot, string valueName, bool defaultValue)
        {
            // Uses the normal registry view; a missing value yields defaultValue.
            return ReadBool(hive, registryRoot, valueName, defaultValue, false);
        }

        /// <summary>
        /// Reads a boolean registry value. A registry value with <c>false</c> must be encoded as DWORD 0 and 
        /// a registry value with <c>true</c> as DWORD 1.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an integer.</exception>
        public static bool ReadBool(Hive hive, string registryRoot, string valueName, bool defaultValue, bool bypass64BitRedirection)
        {
            // The default is passed as an int because the value is read as an int and only then
            // turned into a bool.
            var defaultInt = defaultValue ? 1 : 0;
            // A stored string or other non-int value throws RegistryValueFormatException here.
            var val = Read(hive, registryRoot, valueName, defaultInt, false, bypass64BitRedirection);
            // Any positive number is true. For example, 2 gives true, while 0 and negative values
            // give false.
            return val > 0;
        }

        /// <summary>
        /// Reads a <see cref="string"/> registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueMissingException">Thrown if the value does not exist.</exception>
        public static string ReadString(Hive hive, string registryRoot, string valueName)
        {
            // Both an absent value and an empty string count as missing, so either one throws
            // RegistryValueMissingException.
            return ((string)Read(hive, registryRoot, valueName, string.Empty, true, false));
        }

        /// <summary>
        /// Reads a <see cref="string"/> registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueMissingException">Thrown if the value does not exist.</exception>
        public static string ReadString(Hive hive, string registryRoot, string valueName, bool bypass64BitRedirection)
        {
            return ((string)Read(hive, registryRoot, valueName, string.Empty, true, bypass64BitRedirection));
        }

        /// <summary>
        /// Reads a <see cref="string"/> registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        public static string ReadString(Hive hive, string registryRoot, string valueName, string defaultValue)
        {
            // An empty stored string returns defaultValue, but only when defaultValue is not null.
            // A null default gets "" back for an empty value.
            return ((string)Read(hive, registryRoot, valueName, defaultValue, false, false));
        }

        /// <summary>
        /// Reads a <see cref="string"/> registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        public static string ReadString(Hive hive, string registryRoot, string valueName, string defaultValue, bool bypass64BitRedirection)
        {
            // Same as above, with the registry view chosen by bypass64BitRedirection.
            return ((string)Read(hive, registryRoot, valueName, defaultValue, false, bypass64BitRedirection));
        }

        /// <summary>
        /// Reads a <see cref="string"/> array registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueMissingException">Thrown if the value does not exist.</exception>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an array of strings.</exception>
        public static string[] ReadStringArray(Hive hive, string registryRoot, string valueName)
        {
            // The empty array passed here is never returned, because a missing value throws.
            return ReadStringArray(hive, registryRoot, valueName, new string[0], true, false);
        }

        /// <summary>
        /// Reads a <see cref="string"/> array registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value.</returns>
        /// <exception cref="RegistryValueMissingException">Thrown if the value does not exist.</exception>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an array of strings.</exception>
        public static string[] ReadStringArray(Hive hive, string registryRoot, string valueName, bool bypass64BitRedirection)
        {
            // Same as above, with the registry view chosen by bypass64BitRedirection.
            return ReadStringArray(hive, registryRoot, valueName, new string[0], true, bypass64BitRedirection);
        }

        /// <summary>
        /// Reads a <see cref="string"/> array registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an array of strings.</exception>
        public static string[] ReadStringArray(Hive hive, string registryRoot, string valueName, string[] defaultValue)
        {
            // A missing value returns defaultValue, which may be null.
            return ReadStringArray(hive, registryRoot, valueName, defaultValue, false, false);
        }

        /// <summary>
        /// Reads a <see cref="string"/> array registry value.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="defaultValue">A self specified default value to return, if the 
        /// specified value cannot be read from the registry.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested registry value or the default value if the value 
        /// could not be loaded for some reason.</returns>
        /// <exception cref="RegistryValueFormatException">Thrown if the registry entry with the given name and path was not an array of strings.</exception>
        public static string[] ReadStringArray(Hive hive, string registryRoot, string valueName, string[] defaultValue, bool bypass64BitRedirection)
        {
            return ReadStringArray(hive, registryRoot, valueName, defaultValue, false, bypass64BitRedirection);
        }

        /// <summary>
        /// T is fixed to string[], so only a value read back as exactly string[] passes the cast.
        /// Anything else throws RegistryValueFormatException.
        /// </summary>
        private static string[] ReadStringArray(Hive hive, string registryRoot, string valueName, string[] defaultValue, bool throwIfMissing, bool bypass64)
        {
            return Read(hive, registryRoot, valueName, defaultValue, throwIfMissing, bypass64);
        }

        /// <summary>
        /// Writes a <see cref="bool"/>, <see cref="int"/> or <see cref="string"/> to the registry.
        /// </summary>
        /// <param name="hive">The registry hive where sections will be created;</param>
        /// <param name="keyPath">The registry key where the value should be written.</param>
        /// <param name="valueName">The name of the value to write.</param>
        /// <param name="value">The value to write.</param>
        public static void Write(Microsoft.Win32.RegistryHive hive, string keyPath, string valueName, object value)
        {
            if (value is bool)
            {
                // A bool is stored as int 1 or 0, the integer form that ReadBool reads back.
                int convert = (bool)value ? 1 : 0;
                Write(hive, keyPath, valueName, convert, false);
            }
            else
            {
                // Other types are handed to the wrapper unchanged, so the type of value decides
                // what is stored.
                Write(hive, keyPath, valueName, value, false);
            }
        }

        /// <summary>
        /// Writes a <see cref="bool"/>, <see cref="int"/> or <see cref="string"/> to the registry.
        /// </summary>
        /// <param name="hive">The registry hive where sections will be created;</param>
        /// <param name="keyPath">The registry key where the value should be written.</param>
        /// <param name="valueName">The name of the value to write.</param>
        /// <param name="value">The value to write.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        public static void Write(Microsoft.Win32.RegistryHive hive, string keyPath, string valueName, object value, bool bypass64BitRedirection)
        {
            // A new wrapper is created per call and no state is kept between calls.
            IRegistryWrapper reg = bypass64BitRedirection ? CreateRegistryWrapper64BitBypass() : CreateRegistryWrapper();
            reg.WriteValue(hive, keyPath, valueName, value);
        }

        /// <summary>
        /// Deletes the registry key.
        /// </summary>
        /// <param name="hive">The registry hive where sections will be created;</param>
        /// <param name="keyPath">The registry key where the value should be written.</param>
        public static void DeleteKey(Microsoft.Win32.RegistryHive hive, string keyPath)
        {
            DeleteKey(hive, keyPath, false);
        }

        /// <summary>
        /// Deletes the registry key.
        /// </summary>
        /// <param name="hive">The registry hive where sections will be created;</param>
        /// <param name="keyPath">The registry key where the value should be written.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        public static void DeleteKey(Microsoft.Win32.RegistryHive hive, string keyPath, bool bypass64BitRedirection)
        {
            // Uses the same wrapper selection as Write.
            IRegistryWrapper reg = bypass64BitRedirection ? CreateRegistryWrapper64BitBypass() : CreateRegistryWrapper();
            reg.DeleteKey(hive, keyPath);
        }

        /// <summary>
        /// Gets the sub keys for the specified registry key.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <param name="keyPath">The key path.</param>
        /// <returns>An enumeration of sub keys.</returns>
        public static IEnumerable<string> GetSubKeys(Microsoft.Win32.RegistryHive hive, string keyPath)
        {
            return GetSubKeys(hive, keyPath, false);
        }

        /// <summary>
        /// Gets the sub keys for the specified registry key.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <param name="keyPath">The key path.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>An enumeration of sub keys.</returns>
        public static IEnumerable<string> GetSubKeys(Microsoft.Win32.RegistryHive hive, string keyPath, bool bypass64BitRedirection)
        {
            // The wrapper's result is returned as is, with nothing added or caught here.
            IRegistryWrapper reg = bypass64BitRedirection ? CreateRegistryWrapper64BitBypass() : CreateRegistryWrapper();
            return reg.GetSubKeys(hive, keyPath);
        }

        /// <summary>
        /// Gets the value names for the specified registry key.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <param name="registryPath">The registry path.</param>
        /// <returns>An enumeration of value names.</returns>
        public static IEnumerable<string> GetValueNames(Microsoft.Win32.RegistryHive hive, string registryPath)
        {
            return GetValueNames(hive, registryPath, false);
        }

        /// <summary>
        /// Gets the value names for the specified registry key.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <param name="registryPath">The registry path.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>An enumeration of value names.</returns>
        public static IEnumerable<string> GetValueNames(Microsoft.Win32.RegistryHive hive, string registryPath, bool bypass64BitRedirection)
        {
            // The wrapper's result is returned as is, with nothing added or caught here.
            IRegistryWrapper reg = bypass64BitRedirection ? CreateRegistryWrapper64BitBypass() : CreateRegistryWrapper();
            return reg.GetValueNames(hive, registryPath);
        }

        /// <summary>
        /// Returns a value indication whether the specified <paramref name="keyPath"/> exists.
        /// </summary>
        /// <param name="hive">The root hive.</param>
        /// <param name="keyPath">The key name to check.</param>
        /// <returns><c>true</c> if the key exists, otherwise <c>false</c>.</returns>
        public static bool KeyExists(Microsoft.Win32.RegistryHive hive, string keyPath)
        {
            return KeyExists(hive, keyPath, false);
        }

        /// <summary>
        /// Returns a value indication whether the specified <paramref name="keyPath"/> exists.
        /// </summary>
        /// <param name="hive">The root hive.</param>
        /// <param name="keyPath">The key name to check.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns><c>true</c> if the key exists, otherwise <c>false</c>.</returns>
        public static bool KeyExists(Microsoft.Win32.RegistryHive hive, string keyPath, bool bypass64BitRedirection)
        {
            // The answer depends on the chosen registry view; a key may exist in one view and not
            // in the other.
            IRegistryWrapper reg = bypass64BitRedirection ? CreateRegistryWrapper64BitBypass() : CreateRegistryWrapper();
            return reg.KeyExists(hive, keyPath);
        }

        /// <summary>
        /// Single read path for all typed readers. It fixes the lookup order, the empty-string
        /// rule, the missing-value rule and the cast.
        /// </summary>
        private static T Read<T>(Hive hive, string keyPath, string valueName, T defaultValue, bool throwIfMissing, bool bypass64BitRedirection)
        {
            object value;
            // DefaultHive reads LocalMachine only when CurrentUser yields null.
            if (hive == Hive.DefaultHive)
            {
                // if both machine wide and current user values are specified, the
                // one specified for the current user will win over the one for 
                // the entire machine.
                value = ReadValue(Microsoft.Win32.RegistryHive.CurrentUser, keyPath, valueName, bypass64BitRedirection) ??
                        ReadValue(Microsoft.Win32.RegistryHive.LocalMachine, keyPath, valueName, bypass64BitRedirection);
            }
            else
            {
                // The cast keeps the numeric value, so each Hive member other than DefaultHive
                // must have the same number as the RegistryHive member it stands for.
                value = ReadValue((Microsoft.Win32.RegistryHive)hive, keyPath, valueName, bypass64BitRedirection);
            }

            // This applies only when defaultValue is a non-null string. For string[] or int
            // defaults, an empty string is not turned into null.
            if ((defaultValue is string) && (value as string) == string.Empty)
            {
                value = null; // string empty is like string null in the Registry class, so convert those to -null- now to return default value later
            }

            if (value == null)
            {
                // The exception text uses the Hive name, so DefaultHive appears as such even
                // though two hives were searched.
                if (throwIfMissing)
                {
                    throw new RegistryValueMissingException(hive.ToString(), keyPath, valueName);
                }
                return defaultValue;
            }

            try
            {
                // This is an unboxing cast, so the stored type must match T exactly. For example,
                // a boxed int cannot be read as long.
                return (T)value;
            }
            catch (InvalidCastException)
            {
                // Only cast failures are turned into RegistryValueFormatException; errors from the
                // wrapper pass through unchanged.
                throw new RegistryValueFormatException(hive.ToString(), keyPath, valueName);
            }
        }

        /// <summary>
        /// Retrieves any value and returns it as an object. If the value is not 
        /// found, null will be returned.
        /// </summary>
        /// <param name="hive">The registry hive where the value should be located.</param>
        /// <param name="registryRoot">The registry key where the value should be located.</param>
        /// <param name="valueName">The name of the value to read.</param>
        /// <param name="bypass64BitRedirection">if set to <c>true</c> the registry is accessed with 64Bit redirection on 64bit operating systems.</param>
        /// <returns>The requested value as an object or null if the value could not 
        /// be found.</returns>
        private static object ReadValue(Microsoft.Win32.RegistryHive hive, string registryRoot, string valueName, bool bypass64BitRedirection)
        {
            // ReadValue returns null when the value is absent, which lets Read apply the default
            // or throw.
            IRegistryWrapper reg = bypass64BitRedirection ? CreateRegistryWrapper64BitBypass() : CreateRegistryWrapper();
            return reg.ReadValue(hive, registryRoot, valueName);
        }

        /// <summary>
        /// Gets the IO class instance.
        /// </summary>
        /// <returns>An instance of an <see cref="IRegistryWrapper"/>.</returns>
        private static IRegistryWrapper CreateRegistryWrapper()
        {
            // A new instance is created per call.
            return new RegistryWrapperDefault();
        }

        /// <summary>
        /// Gets the 64 bit IO class instance which opens registry keys with 32/64 bit redirection.
        /// </summary>
        /// <returns>An instance of an <see cref="IRegistryWrapper"/>.</returns>
        private static IRegistryWrapper CreateRegistryWrapper64BitBypass()
        {
            // A new instance is created per call; it opens keys with the 32/64-bit redirection
            // bypass.
            return new RegistryWrapper64BitBypass();
        }
    }

    #region registry value read exceptions
    /// <summary>
    /// Thrown if a value in the Registry does not have the specified format.
    /// </summary>
    [Serializable]
    public class RegistryValueFormatException : Exception
    {
        /// <summary>
        /// Initializes a new exception.
        /// </summary>
        /// <param name="hive">The Hive where the missing value belongs.</param>
        /// <param name="root">The full path to the parent key of the value"/></param>
        /// <param name="name">The name of the missing value.</param>
        public RegistryValueFormatException(string hive, string root, string name)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The registry value {0} on the key {1}:{2} has an invalid format.", name, hive, root))
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        public RegistryValueFormatException()
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        public RegistryValueFormatException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        public RegistryValueFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        protected RegistryValueFormatException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown if a value is missing from the windows registry.
    /// </summary>
    [Serializable]
    public class RegistryValueMissingException : Exception
    {
        /// <summary>
        /// Initializes a new exception.
        /// </summary>
        /// <param name="hive">The Hive where the missing value belongs.</param>
        /// <param name="root">The full path to the parent key of the value"/></param>
        /// <param name="name">The name of the missing value.</param>
        public RegistryValueMissingException(string hive, string root, string name)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The required registry value {0} on the key {1}:{2} is missing.", name, hive, root))
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        public RegistryValueMissingException()
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        public RegistryValueMissingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        public RegistryValueMissingException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Exception initilaizer as required.
        /// </summary>
        protected RegistryValueMissingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
    #endregion
}
