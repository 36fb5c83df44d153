/*
 * Holds registry key paths as constants and derives folder paths from the executing assembly's
 * location, recomputing them on each property read.
 */
using System;
using System.IO;
using System.Reflection;

namespace Dalnovik.SetupAssistant.Model
{
    public static class Settings
    {
        public const String SPRRootRegistryKey = @"SOFTWARE\DalnoVik\Caltafen Password Reset";
        public const String SetupAssistantRegistryRoot  = @"Software\Dalnovik\Caltafen Setup Assistant";

        public static string ProductsRootFolder
        {
            get
            {
                return Path.Combine(ApplicationRootFolder, @"Products");
            }
        }

        public static string ApplicationRootFolder
        {
            get
            {
                // Assembly.Location is the path of the loaded file, so this gives the directory
                // that holds the assembly.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }
    }
}
