using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Dalnovik.IO 
{
    /// <summary>
    /// Various abstractions to read settings from the registry.
    /// </summary>
    public static class RegistrySettings
    {
        /// <summary>
        /// Reads the specified registry root and returns the integer associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists.</returns>
        /// <exception cref="RegistryValueMissingException">
        /// Thrown if the value doesn’t exist.
        /// </exception>
        public static int ReadInt(Hive hive, string registryRoot, string valueName, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // The 0 default only fixes T as int; because throwIfMissing is true, it is never
            // returned.
            return Read(hive, registryRoot, valueName, 0, true, redirectionMode);
        }

        /// <summary>
        /// Reads the specified registry root and returns the integer associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="defaultValue">The value to return if the requested setting doesn’t exist.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists, otherwise the default value.</returns>
        public static int ReadInt(Hive hive, string registryRoot,
          string valueName, int defaultValue, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // Only missing values fall back to the default. A value of a different registry type,
            // such as a string, throws RegistryValueFormatException.
            return Read(hive, registryRoot, valueName, defaultValue, false, redirectionMode);
        }

        /// <summary>
        /// Reads the specified registry root and returns the boolean associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists.</returns>
        /// <exception cref="RegistryValueMissingException">
        /// Thrown if the value doesn’t exist.
        /// </exception>
        public static bool ReadBool(Hive hive, string registryRoot, string valueName, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            var value = Read(hive, registryRoot, valueName, 0, true, redirectionMode);
            // Any positive value is true; zero and negative values are false.
            return value > 0;
        }

        /// <summary>
        /// Reads the specified registry root and returns the boolean associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="defaultValue">The value to return if the requested setting doesn’t exist.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists.</returns>
        public static bool ReadBool(Hive hive, string registryRoot, 
          string valueName, bool defaultValue, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // Bools travel as ints, which matches how Write stores them.
            int def = defaultValue ? 1 : 0;
            var value = Read(hive, registryRoot, valueName, def, false, redirectionMode);
            return value > 0;
        }

        /// <summary>
        /// Reads the specified registry root and returns the GUID associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists and is valid as GUID.</returns>
        /// <exception cref="RegistryValueMissingException">
        /// Thrown if the value doesn’t exist.
        /// </exception>
        /// <exception cref="RegistryValueFormatException">
        /// Thrown if the value isn’t a valid GUID.
        /// </exception>
        public static Guid ReadGuid(Hive hive, string registryRoot, string valueName, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // The empty-string default fixes T as string, so Read also treats an empty value as
            // missing and throws.
            var value = Read(hive, registryRoot, valueName, string.Empty, true, redirectionMode);
            return StringToGuid(hive, registryRoot, valueName, value);
        }

        /// <summary>
        /// Reads the specified registry root and returns the GUID associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="defaultValue">The value to return if the requested setting doesn’t exist.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists and is valid as GUID, otherwise the default value.</returns>
        public static Guid ReadGuid(Hive hive, string registryRoot, 
          string valueName, Guid defaultValue, RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // The default Guid goes in as a string, so a missing value parses back to it. A
            // present but malformed value still throws instead of falling back.
            var value = Read(hive, registryRoot, valueName, defaultValue.ToString(), false, redirectionMode);
            return StringToGuid(hive, registryRoot, valueName, value);
        }

        /// <summary>
        /// Determines whether the specified value is a valid GUID.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// <c>true</c>the value is a valid GUID, otherwise <c>false</c>.
        /// </returns>
        public static bool IsGuid(string value)
        {
            // Null and empty are rejected before the regex runs.
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            // Accepts 8-4-4-4-12 hex digits in any case, with or without braces. Other formats
            // that the Guid constructor understands are rejected here.
            var result = Regex.IsMatch(value, "^{?([0-9A-F]){8}(-([0-9A-F]){4}){3}-([0-9A-F]){12}}?$", RegexOptions.IgnoreCase);
            return result;
        }

        /// <summary>
        /// The check and the parse stay together, so new Guid never sees a value that IsGuid
        /// rejected.
        /// </summary>
        private static Guid StringToGuid(Hive hive, string root, string name, string value)
        {
            if (IsGuid(value))
            {
                return new Guid(value);
            }

            throw new RegistryValueFormatException(hive.ToString(), root, name);
        }

        /// <summary>
        /// Reads the specified registry root and returns the string associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists.</returns>
        /// <exception cref="RegistryValueMissingException">
        /// Thrown if the value doesn’t exist.
        /// </exception>
        public static string ReadString(Hive hive, string registryRoot, string valueName, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            return Read(hive, registryRoot, valueName, string.Empty, true, redirectionMode);
        }

        /// <summary>
        /// Reads the specified registry root and returns the string associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="defaultValue">The value to return if the requested setting doesn’t exist.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists, otherwise the default value.</returns>
        public static string ReadString(Hive hive, string registryRoot, 
          string valueName, string defaultValue, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            return Read(hive, registryRoot, valueName, defaultValue, false, redirectionMode);
        }

        /// <summary>
        /// Reads the specified registry root and returns the string array associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists.</returns>
        /// <exception cref="RegistryValueMissingException">
        /// Thrown if the value doesn’t exist.
        /// </exception>
        public static string[] ReadStringArray(Hive hive, string registryRoot,
            string valueName, RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // The empty array only fixes T as string[]; it is never returned because
            // throwIfMissing is true.
            return Read(hive, registryRoot, valueName, new string[0], true, redirectionMode);
        }

        /// <summary>
        /// Reads the specified registry root and returns the string array associated with the given name.
        /// </summary>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="registryRoot">The registry folder.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="defaultValue">The value to return if the requested setting doesn’t exist.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The value if it exists, otherwise the default value.</returns>
        public static string[] ReadStringArray(Hive hive, string registryRoot, 
          string valueName, string[] defaultValue, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // An empty REG_MULTI_SZ is returned as an empty array, not as the default; only string
            // values get the empty-means-missing rule.
            return Read(hive, registryRoot, valueName, defaultValue, false, redirectionMode);
        }

        /// <summary>
        /// Writes the specified value to the specified location in the registry.
        /// </summary>
        /// <param name="hive">The hive to search in.</param>
        /// <param name="keyPath">The path to the value.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="value">The value to write.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        public static void Write(RegistryHive hive, string keyPath, 
          string valueName, object value, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            // A new wrapper is built for every call; see GetRegistryWrapper.
            var wrapper = GetRegistryWrapper(redirectionMode);
            // Bools are stored as 1 or 0 so that ReadBool, which casts to int, can read them back.
            if (value is bool)
            {
                int intValue = ((bool)value) ? 1 : 0;
                wrapper.WriteValue(hive, keyPath, valueName, intValue);
            }
            else
            {
                // Other values are passed on unchanged, and the wrapper decides the registry type.
                wrapper.WriteValue(hive, keyPath, valueName, value);
            }
        }

        /// <summary>
        /// Deletes the requested key.
        /// </summary>
        /// <param name="hive">The hive to search in.</param>
        /// <param name="keyPath">The path to the value.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        public static void DeleteKey(RegistryHive hive, string keyPath, RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            var wrapper = GetRegistryWrapper(redirectionMode);
            wrapper.DeleteKey(hive, keyPath);
        }

        /// <summary>
        /// Deletes the specified value from the registry.
        /// </summary>
        /// <param name="hive">The hive to search in.</param>
        /// <param name="keyPath">The path to the value.</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        public static void DeleteValue(RegistryHive hive, string keyPath, string valueName, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            var wrapper = GetRegistryWrapper(redirectionMode);
            wrapper.DeleteValue(hive, keyPath, valueName);
        }

        /// <summary>
        /// Gets the sub keys.
        /// </summary>
        /// <param name="hive">The hive to search in.</param>
        /// <param name="keyPath">The path to the key.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The sub keys underneath the requested key - or null if the key doesn’t exist.</returns>
        public static IEnumerable<string> GetSubKeys(RegistryHive hive, string keyPath, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            var wrapper = GetRegistryWrapper(redirectionMode);
            return wrapper.GetSubKeys(hive, keyPath);
        }

        /// <summary>
        /// Gets the sub value names of the given key.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <param name="registryPath">The path to the key.</param>
        /// <param name="redirectionMode">The redirection mode.</param>
        /// <returns>The value names of the key.</returns>
        public static IEnumerable<string> GetValueNames(RegistryHive hive, string registryPath, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            var wrapper = GetRegistryWrapper(redirectionMode);
            return wrapper.GetValueNames(hive, registryPath);
        }

        /// <summary>
        /// Check if the given key exists.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <param name="keyPath">The key path.</param>
        /// <param name="redirectionMode">The redirection mode.</param>
        /// <returns>True if the keys exists.</returns>
        public static bool KeyExists(RegistryHive hive, string keyPath, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            var wrapper = GetRegistryWrapper(redirectionMode);
            return wrapper.KeyExists(hive, keyPath);
        }

        /// <summary>
        /// Reads an integer; <paramref name="bypass64BitRedirection"/> true reads the 64-bit view
        /// (<see cref="RegistryRedirectionMode.Windows64To64"/>), false the default one.
        /// </summary>
        /// <exception cref="RegistryValueMissingException">Thrown if the value doesn’t exist.</exception>
        public static int ReadInt(Hive hive, string registryRoot, string valueName, bool bypass64BitRedirection)
        {
            return ReadInt(hive, registryRoot, valueName, ToRedirectionMode(bypass64BitRedirection));
        }

        /// <summary>
        /// Reads an integer or returns the default; the bool chooses the view as above.
        /// </summary>
        public static int ReadInt(Hive hive, string registryRoot, string valueName, int defaultValue, bool bypass64BitRedirection)
        {
            return ReadInt(hive, registryRoot, valueName, defaultValue, ToRedirectionMode(bypass64BitRedirection));
        }

        /// <summary>
        /// Reads a string; the bool chooses the view as above.
        /// </summary>
        /// <exception cref="RegistryValueMissingException">Thrown if the value doesn’t exist.</exception>
        public static string ReadString(Hive hive, string registryRoot, string valueName, bool bypass64BitRedirection)
        {
            return ReadString(hive, registryRoot, valueName, ToRedirectionMode(bypass64BitRedirection));
        }

        /// <summary>
        /// Reads a string or returns the default; the bool chooses the view as above.
        /// </summary>
        public static string ReadString(Hive hive, string registryRoot, string valueName, string defaultValue, bool bypass64BitRedirection)
        {
            return ReadString(hive, registryRoot, valueName, defaultValue, ToRedirectionMode(bypass64BitRedirection));
        }

        /// <summary>
        /// Writes a value; the bool chooses the view as above.
        /// </summary>
        public static void Write(RegistryHive hive, string keyPath, string valueName, object value, bool bypass64BitRedirection)
        {
            Write(hive, keyPath, valueName, value, ToRedirectionMode(bypass64BitRedirection));
        }

        /// <summary>
        /// Deletes a key; the bool chooses the view as above.
        /// </summary>
        public static void DeleteKey(RegistryHive hive, string keyPath, bool bypass64BitRedirection)
        {
            DeleteKey(hive, keyPath, ToRedirectionMode(bypass64BitRedirection));
        }

        /// <summary>
        /// Gets the value names of a key; the bool chooses the view as above.
        /// </summary>
        public static IEnumerable<string> GetValueNames(RegistryHive hive, string registryPath, bool bypass64BitRedirection)
        {
            return GetValueNames(hive, registryPath, ToRedirectionMode(bypass64BitRedirection));
        }

        private static RegistryRedirectionMode ToRedirectionMode(bool bypass64BitRedirection)
        {
            return bypass64BitRedirection ? RegistryRedirectionMode.Windows64To64 : RegistryRedirectionMode.Default;
        }

        /// <summary>
        /// Main method to read any value from the registry.
        /// </summary>
        /// <typeparam name="T">The expected type of the registry value.</typeparam>
        /// <param name="hive">
        /// The hive to search in. For machine wide settings use Hive.LocalMachine and for user
        /// specific settings use Hive.CurrentUser. If you want to read a value which can be set
        /// both on the local machine and in the context of the current user, use CurrentUserOrLocalMachine
        /// to give the current user’s setting priority. This setting will be read from 
        /// HKEY_CURRENT_USER or if that is not set, from HKEY_LOCAL_MACHINE.
        /// </param>
        /// <param name="keyPath">
        /// Name of the registry folder to read from.
        /// </param>
        /// <param name="valueName">
        /// Name of the registry value to read.
        /// </param>
        /// <param name="defaultValue">The value to use if the requested setting doesn’t exist.</param>
        /// <param name="throwIfMissing">If true, throw an exception if the value doesn’t exist.</param>
        /// <param name="redirectionMode">How to deal with registry redirection on Windows 64 bit.</param>
        /// <returns>The requested value or the default value if not found.</returns>
        /// <exception cref="RegistryValueMissingException">
        /// Thrown if the value doesn’t exist and is required.
        /// </exception>
        public static T Read<T>(Hive hive, string keyPath, string valueName, 
          T defaultValue, bool throwIfMissing, 
          RegistryRedirectionMode redirectionMode = RegistryRedirectionMode.Default)
        {
            object value;
            // The user value wins whenever it exists, and the machine value is read only when the
            // user value is null. An empty user string stops the fallback here and only then
            // becomes missing below.
            if (hive == Hive.CurrentUserOrLocalMachine)
            {
                value = ReadValue(RegistryHive.CurrentUser, keyPath, valueName, redirectionMode)
                        ?? ReadValue(RegistryHive.LocalMachine, keyPath, valueName, redirectionMode);
            }
            else if (hive == Hive.ComputerPolicy)
            {
                // Read the policy settings first
                value = ReadValue(RegistryHive.LocalMachine, @"Software\Policies\" + keyPath, valueName, redirectionMode)
                // Then the normal computer settings
                     ?? ReadValue(RegistryHive.LocalMachine, @"Software\" + keyPath, valueName, redirectionMode);
            }
            else
            {
                // Hive is cast directly, so every Hive member other than the two combined ones
                // must have the same number as its RegistryHive counterpart.
                value = ReadValue((RegistryHive)hive, keyPath, valueName, redirectionMode);
            }

            // Only string reads treat an empty value as missing, so an empty string gives the
            // default or throws instead of being returned.
            if (defaultValue is string && (value as string) == string.Empty)
            {
                value = null;
            }

            if (value == null)
            {
                if (throwIfMissing)
                {
                    // The message uses the caller's Hive and keyPath, not the expanded policy or
                    // software path.
                    throw new RegistryValueMissingException(hive.ToString(), keyPath, valueName);
                }
                return defaultValue;
            }

            try
            {
                // This is an unboxing cast, so the stored type must match T exactly. A DWORD reads
                // as int, but a QWORD read as int, or a string read as int, ends up as a format
                // error.
                return (T)value;
            }
            catch (InvalidCastException)
            {
                // Type mismatch between expected and registry value
                throw new RegistryValueFormatException(hive.ToString(), keyPath, valueName);
            }
        }

        /// <summary>
        /// Returns null when the key or value is absent, which the callers rely on for their
        /// fallback chains.
        /// </summary>
        private static object ReadValue(RegistryHive hive, string registryRoot, string valueName, 
          RegistryRedirectionMode redirectionMode)
        {
            IRegistryWrapper wrapper = GetRegistryWrapper(redirectionMode);

            var value = wrapper.ReadValue(hive, registryRoot, valueName);
            return value;
        }

        /// <summary>
        /// Default mode uses the standard view; every other mode goes through the bypass wrapper
        /// with that mode.
        /// </summary>
        private static IRegistryWrapper GetRegistryWrapper(RegistryRedirectionMode redirectionMode)
        {
            if (redirectionMode == RegistryRedirectionMode.Default)
            {
                return new RegistryWrapperDefault();
            }

            return new RegistryWrapperRedirectionBypass(redirectionMode);
        }
    }
}
