/*
 * Keeps three UI sizes as integers under one registry key in the local machine hive. Reads pass
 * ReadInt fixed defaults of 631, 633 and 121. Writes cut the double to an int and go through
 * SetIntValue, which logs the attempt and catches any exception, so a failed write leaves only a
 * log entry.
 */
using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik.Adx.UI
{
    internal static class UserSettings
    {
        const string RegistryRoot = @"SOFTWARE\Dalnovik\Caltafen Adx\Settings";

        static void SetIntValue(string valueName, int value)
        {
            try
            {
                Tracer.Log("Writing '{0}' to setting '{1}'", value, valueName);
                RegistrySettings.Write(Microsoft.Win32.RegistryHive.LocalMachine, RegistryRoot, valueName, value);
            }
            catch (System.Exception e)
            {
                Tracer.Log("Failed to write registry setting '{0}'. {1}: '{2}'", valueName, e.GetType().Name, e.Message);
            }
        }

        public static double MainWindowWidth
        {
            get { return RegistrySettings.ReadInt(Hive.LocalMachine, RegistryRoot, "MainWindowWidth", 631); }
            // The int cast drops the fraction toward zero, so a width of 631.9 is stored and read
            // back as 631.
            set { SetIntValue("MainWindowWidth", (int)value); }
        }

        public static double MainWindowHeight
        {
            get { return RegistrySettings.ReadInt(Hive.LocalMachine, RegistryRoot, "MainWindowHeight", 633); }
            set { SetIntValue("MainWindowHeight", (int)value); }
        }

        public static double HelpPanelWidth
        {
            get { return RegistrySettings.ReadInt(Hive.LocalMachine, RegistryRoot, "HelpPanelWidth", 121); }
            set { SetIntValue("HelpPanelWidth", (int)value); }
        }
    }
}
