/*
 * Stores a flat name/value bag under one registry key, given as a full path that starts with a
 * hive name. Saving replaces the key wholesale. Loading reads every value under it, turning
 * integer values into decimal strings. Every call passes the same redirection mode, so reads and
 * writes go to the same key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik
{
    /// <summary>
    /// Class RegistryPropertyBagPersister.
    /// </summary>
    public class RegistryPropertyBagPersister : IPropertyBagPersister
    {
        /// <summary>
        /// The license sub key path
        /// </summary>
        private readonly string _licenseSubKeyPath;
        /// <summary>
        /// The root hive
        /// </summary>
        private readonly RegistryHive _rootHive;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryPropertyBagPersister"/> class.
        /// </summary>
        /// <param name="licenseRoot">The license root.</param>
        public RegistryPropertyBagPersister(string licenseRoot)
        {
            // Splits at the first backslash only. For example, "HKEY_CURRENT_USER\Software\X"
            // gives the hive "HKEY_CURRENT_USER" and the subkey "Software\X". A path with no
            // backslash yields one element, and parts[1] then throws IndexOutOfRangeException.
            string[] parts = licenseRoot.Split(new[] { '\\' }, 2);
            _rootHive = GetHive(parts[0]);
            _licenseSubKeyPath = parts[1];
        }

        /// <summary>
        /// Gets the hive.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <returns>RegistryHive.</returns>
        private static RegistryHive GetHive(string root)
        {
            // The comparison ignores case but needs the full hive name, so short forms such as
            // "HKLM" throw ArgumentException.
            switch (root.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;
            }
            throw new ArgumentException("root");
        }

        /// <summary>
        /// Saves the properties.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public void SaveProperties(IDictionary<string, string> properties)
        {
            Tracer.LogEntrance(properties);
            // Clear the registry
            try
            {
                // The key is deleted first so that names missing from the new dictionary do not
                // linger. Any exception, for example from a key that does not exist yet, is
                // swallowed.
                RegistrySettings.DeleteKey(_rootHive, _licenseSubKeyPath, RegistryRedirectionMode.Windows64To64);
            }
            catch { }

            foreach (var keyValuePair in properties)
            {
                RegistrySettings.Write(_rootHive, _licenseSubKeyPath, keyValuePair.Key,
                    keyValuePair.Value, RegistryRedirectionMode.Windows64To64);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Loads the properties.
        /// </summary>
        /// <returns>IDictionary{System.StringSystem.String}.</returns>
        public IDictionary<string, string> LoadProperties()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Every value under the key is returned, including ones that do not match a property,
            // which SetProperties later skips.
            string[] valueNames = RegistrySettings.GetValueNames(_rootHive, _licenseSubKeyPath, RegistryRedirectionMode.Windows64To64);

            foreach (string valueName in valueNames)
            {
                string valueString = ReadValue(valueName);

                dictionary.Add(valueName, valueString);
            }
            Tracer.LogExit(dictionary);
            return dictionary;
        }

        /// <summary>
        /// Reads the value.
        /// </summary>
        /// <param name="valueName">Name of the value.</param>
        /// <returns>System.String.</returns>
        private string ReadValue(string valueName)
        {
            string valueString;
            try
            {
                // The string read is tried first. A value stored in another format raises
                // RegistryValueFormatException and falls through to an integer read. The cast
                // converts between the two hive enums by numeric value.
                valueString = RegistrySettings.ReadString((Hive)_rootHive, _licenseSubKeyPath, valueName, RegistryRedirectionMode.Windows64To64);
            }
            catch (RegistryValueFormatException)
            {
                // The integer is turned back into text, so the callers see only strings.
                valueString = RegistrySettings.ReadInt((Hive)_rootHive, _licenseSubKeyPath, valueName, RegistryRedirectionMode.Windows64To64).ToString();
            }
            return valueString;
        }
    }
}
