/*
 * Manages one registry value at a fixed hive and subkey, typed as int or string, that is set
 * during install and reverted on uninstall. Install stores the value found before writing into the
 * saved-state dictionary under ValueName, so an uninstall given that old value writes it back,
 * while an uninstall without one deletes the value. Each read, write and delete opens the subkey
 * again and disposes it afterwards.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using Dalnovik.Diagnostics;

namespace Dalnovik.Installer
{
    class RegistryValue
    {
        private readonly RegistryKey hive;
        private readonly string subPath;
        private readonly Type dataType;

        public RegistryValue(RegistryKey hive, string subPath, string valueName, Type dataType, bool requiredAtInstallation)
        {
            Tracer.LogEntrance(hive, subPath, valueName, dataType, requiredAtInstallation);
            
            this.hive = hive;
            this.subPath = subPath;
            this.ValueName = valueName;
            this.dataType = dataType;
            this.RequiredAtInstallation = requiredAtInstallation;

            Tracer.LogExit();
        }
        public string ValueName { get; private set; }
        public bool RequiredAtInstallation { get; private set; }
        
        public void Install(string value, IDictionary savedState)
        {
            Tracer.LogEntrance(value, savedState);
            
            // store a copy of the old setting
            object oldValue = GetValue();
            // Only an existing value is saved. Entries are keyed by value name alone, so two
            // values with the same name under different subkeys share one entry.
            if (oldValue != null)
                savedState[ValueName] = oldValue;
            
            // set the new value
            if (dataType == typeof(int))
            {
                int intValue;
                // "42" is written as the integer 42; "4.2" or an empty string throws before
                // anything is written, although the old value may already be in savedState.
                if (!int.TryParse(value, out intValue))
                {
                    Exception exception = new Exception(
                        string.Format("Attempt to assign an invalid value to the required registry setting '{0}' during installation. The value should be an integer, the invalid value was '{1}'.",
                        ValueName,
                        value));
                    Tracer.LogExit(exception);
                    throw exception;
                }
                SetValue(intValue);
            }
            else if (dataType == typeof(string))
                SetValue(value);

            // A data type other than int or string writes nothing.
            Tracer.LogExit();
        }

        public void Uninstall()
        {
            Uninstall(null);
        }
        
        public void Uninstall(object oldValue)
        {
            Tracer.LogEntrance(oldValue);
            
            // A null old value means nothing existed before Install, so the value is removed
            // instead of restored.
            if (oldValue == null)
                DeleteValue();
            else
                SetValue(oldValue);

            Tracer.LogExit();
        }

        private void DeleteValue()
        {
            Tracer.LogEntrance();
            // The subkey is opened for writing; a missing subkey means there is nothing to delete,
            // and DeleteValue with false does not throw when the value is absent.
            using (RegistryKey key = hive.OpenSubKey(subPath, true))
            {
                if (key != null)
                    key.DeleteValue(ValueName, false);
            }
            Tracer.LogExit();
        }
        
        private void SetValue(object value)
        {
            Tracer.LogEntrance(value);

            // CreateSubKey creates any missing part of the path and opens it for writing, so
            // setting a value works even on a fresh system.
            RegistryKey key = hive.CreateSubKey(subPath);
            try
            {
                if (key != null)
                    key.SetValue(ValueName, value);
                else
                    throw new Exception(string.Format("Failed to set the registry value {0} at {1}.", ValueName, subPath));
            }
            finally
            {
                if (key != null)
                    key.Dispose();
            }
            
            Tracer.LogExit();
        }

        private object GetValue()
        {
            Tracer.LogEntrance();
            
            object result = null;
            // Opened read-only; a missing subkey or value yields null, which Install takes as no
            // previous value.
            using (RegistryKey key = hive.OpenSubKey(subPath))
            {
                if (key != null)
                    result = key.GetValue(ValueName, null);
            }

            Tracer.LogExit(result);
            return result;
        }
    }
}
