using System;
using System.Collections.Generic;

using Microsoft.Win32;
using Dalnovik.Diagnostics;
using Dalnovik.Exceptions;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Represents a required registry setting that we need to install on the machine.
    /// </summary>
    class RegistryValue
    {
        private readonly System.Type dataType;
        private readonly RegistryKey hive;
        private readonly string subPath;

        /// <summary>
        /// Creates a new RegistryValue instance.
        /// </summary>
        /// <param name="hive">The hive this value should be stored in.</param>
        /// <param name="subPath">The path within the hive at which this value should be created.</param>
        /// <param name="valueName">The name of the value and property.</param>
        /// <param name="dataType">.net type of the property and registry key.</param>
        /// <param name="requiredAtInstallation">Indicates if the installer should prompt for this value during installation.</param>
        public RegistryValue(RegistryKey hive, string subPath, string valueName, System.Type dataType, bool requiredAtInstallation)
        {
            Tracer.LogEntrance(hive, subPath, valueName, dataType, requiredAtInstallation);
            this.hive = hive;
            this.subPath = subPath;
            this.ValueName = valueName;
            this.dataType = dataType;
            this.RequiredAtInstallation = requiredAtInstallation;
            Tracer.LogExit();
        }

        /// <summary>
        /// The name of the registry value to set during installation.
        /// </summary>
        public string ValueName { get; private set; }

        /// <summary>
        /// Indicates if the installer should fail if this value is missing at installation time.
        /// </summary>
        public bool RequiredAtInstallation { get; private set; }

        /// <summary>
        /// Apply the value at installation time.
        /// </summary>
        /// <param name="value">The value to apply to the registry.</param>
        /// <param name="savedState">The current contents of the registry that we override and that should be restored when we uninstall the installer.</param>
        public void Install(string value, System.Collections.IDictionary savedState)
        {
            Tracer.LogEntrance(value, savedState);
            // The previous value is captured before overwriting, keyed by value name alone. Two
            // settings that share a name in different paths would collide in savedState.
            object oldValue = this.GetValue();
            // A value that was absent is not recorded. Uninstall then deletes the value rather
            // than restoring it.
            if (oldValue != null)
            {
                savedState[this.ValueName] = oldValue;
            }
            // Only int and string properties are written. Other types are silently skipped, but
            // their old value is still saved.
            if (this.dataType == typeof(int))
            {
                int valueInt;
                // For example, "42" is stored as a DWORD of 42, while "4x" or an empty string
                // throws before anything is written.
                if(!int.TryParse(value, out valueInt))
                {
                    Exception ex = new Exception(String.Format("Attempt to assign an invalid value to the required registry setting '{0}' during installation. The value should be an integer, the invalid value was '{1}'.", this.ValueName, value));
                    Tracer.LogExit(ex);
                    throw ex;
                }
                this.SetValue(valueInt);
            }
            else if(this.dataType == typeof(string))
            {
                this.SetValue(value);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Removes the value from the registry. This method should be used when the value did not exist before installation.
        /// </summary>
        public void Uninstall()
        {
            // A null old value means delete, so a stored null cannot be restored as a value.
            this.Uninstall(null);
        }

        /// <summary>
        /// Removes the value from the registry. This method should be used when the value existed before installation.
        /// </summary>
        /// <param name="oldValue">The original value as it was saved during installation.</param>
        public void Uninstall(object oldValue)
        {
            Tracer.LogEntrance(oldValue);
            if (oldValue == null)
            {
                this.DeleteValue();
            }
            else
            {
                // The saved object keeps its runtime type, so an int is restored as a DWORD and a
                // string as REG_SZ.
                this.SetValue(oldValue);
            }
            Tracer.LogExit();
        }

        private void DeleteValue()
        {
            Tracer.LogEntrance();
            using (RegistryKey key = this.hive.OpenSubKey(this.subPath, true))
            {
                if (key != null)
                {
                    // The false argument tolerates a missing value. The subkey created by SetValue
                    // is left behind.
                    key.DeleteValue(this.ValueName, false);
                }
            }
            Tracer.LogExit();
        }

        private void SetValue(object value)
        {
            Tracer.LogEntrance(value);
            // CreateSubKey opens a writable key and creates any missing path segments.
            using (RegistryKey key = this.hive.CreateSubKey(this.subPath))
            {
                if (key != null)
                {
                    key.SetValue(this.ValueName, value);
                }
                else
                {
                    throw new Exception(String.Format("Failed to set the registry value {0} at {1}.", this.ValueName, this.subPath));
                }
            }
            Tracer.LogExit();
        }

        private object GetValue()
        {
            Tracer.LogEntrance();
            object ret = null;
            using (RegistryKey key = this.hive.OpenSubKey(this.subPath))
            {
                if (key != null)
                {
                    ret = key.GetValue(this.ValueName, null);
                }
            }
            Tracer.LogExit(ret);
            return ret;
        }
    }
}
