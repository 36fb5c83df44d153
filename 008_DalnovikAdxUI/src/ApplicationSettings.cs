/*
 * Holds application settings stored under one key in HKEY_LOCAL_MACHINE. RegistryRoot also serves
 * as the tracer's settings root. DisableAutoInternetAccess reads an integer, using 0 as the
 * fallback, and treats any value above 0 as true. Writing it stores 1 or 0.
 */
using Microsoft.Win32;
using Dalnovik.IO;

namespace Dalnovik.Adx.UI
{
    static class ApplicationSettings
    {
        public const string RegistryRoot = @"SOFTWARE\Dalnovik\Caltafen Adx";

        #region Registry settings

        public static bool DisableAutoInternetAccess
        {
            get
            {
                return RegistrySettings.ReadInt(Hive.LocalMachine, RegistryRoot, "DisableAutoInternetAccess", 0, RegistryRedirectionMode.Preferred) > 0;
            }
            set
            {
                RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, "DisableAutoInternetAccess", value ? 1 : 0, RegistryRedirectionMode.Preferred);
            }
        }

        #endregion
    }
}
