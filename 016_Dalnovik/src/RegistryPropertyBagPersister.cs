/*
 * Stores the property bag as string values under one registry key, given as a full path whose
 * first segment names the hive. Saving deletes the key and then writes each pair back, so
 * properties not passed in are dropped. Loading reads every value name under the key and returns
 * each value as a string, falling back to an integer read when a value is not a string.
 */
using Dalnovik;
using Dalnovik.IO;
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalnovik
{
    public class RegistryPropertyBagPersister : IPropertyBagPersister
    {
        private readonly string _licenseSubKeyPath;
        private readonly RegistryHive _rootHive;


        public RegistryPropertyBagPersister(string licenseRoot)
        {
            // This splits on the first backslash only, so "HKEY_CURRENT_USER\Software\X" yields
            // the hive name and "Software\X". A path with no backslash leaves a single part, and
            // parts[1] then throws.
            string[] parts = licenseRoot.Split(new char[] { '\\' }, 2);
            this._rootHive = GetHive(parts[0]);
            this._licenseSubKeyPath = parts[1];
        }
        

        private static RegistryHive GetHive(string root)
        {
            // Matching ignores case, and any hive other than these two throws ArgumentException.
            switch(root.ToUpperInvariant()) 
            {
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;
                    
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;
            }
            
            throw new ArgumentException("root");
        }


        public void SaveProperties(IDictionary<string, string> properties)
        {
            Diagnostics.Tracer.LogEntrance(new object[] { properties });

            // Delete everyting under the parent key to avoid cluttering the license information
            // with any old properties.

            try
            {
                RegistrySettings.DeleteKey(this._rootHive, this._licenseSubKeyPath, true);
            }
            catch 
            {
                // Ignore...
                // No license found.
            }

            // Write all properties sent to the persister
            foreach (var property in properties)
            {
                RegistrySettings.Write(this._rootHive, this._licenseSubKeyPath, property.Key, property.Value, true);
            }

            Diagnostics.Tracer.LogExit(new object[]{});
        }


        public IDictionary<string, string> LoadProperties()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();

            // Iterate trough all property names and read each registry value.
            // Gracefully handle parsing errors in some of the license properties.
            foreach (string name in RegistrySettings.GetValueNames(this._rootHive, this._licenseSubKeyPath, true))
            {
                string value = this.ReadValue(name);
                properties.Add(name, value);
            }

            Diagnostics.Tracer.LogExit(properties);
            return properties;
        }


        private string ReadValue(string valueName)
        {
            try
            {
                // A value that is not a string raises RegistryValueFormatException, so an integer
                // read is tried instead and returned as decimal text. Other exceptions propagate
                // to the caller.
                return RegistrySettings.ReadString((Hive)this._rootHive, this._licenseSubKeyPath, valueName, true);
            }
            catch (RegistryValueFormatException )
            {
                return RegistrySettings.ReadInt((Hive)this._rootHive, this._licenseSubKeyPath, valueName, true).ToString();
            }
        }
    }
}
