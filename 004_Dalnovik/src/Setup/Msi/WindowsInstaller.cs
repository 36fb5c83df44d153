/*
 * Reads the Windows Installer engine version from the file version of msi.dll in the system
 * folder. It caches the result as a "major.minor" string in a static field and offers two checks
 * on the major number. Only the first read touches the file; later reads return the cached string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
    public class WindowsInstaller
    {
        /// <summary>
        /// Null until the first successful read, then reused by every later call.
        /// </summary>
        private static string engineVersion;

        private WindowsInstaller()
        {
        }

        public static string EngineVersion
        {
            get
            {
                string s = null;

                if(engineVersion == null)
                {
                    string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);

                    string pathToMsiDll = System.IO.Path.Combine(path, "msi.dll");

                    if(!File.Exists(pathToMsiDll))
                    {
                        Tracer.Log("MSI dll does not exist ({0}).", pathToMsiDll);
                        throw new FileNotFoundException("Failed to get version of msi.dll.", pathToMsiDll);
                    }

                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(pathToMsiDll);

                    Tracer.Log("msi.dll FileVersion: '{0}'", info.FileVersion);

                    // For example, FileMajorPart 4 and FileMinorPart 5 give "4.5"; the build and
                    // private parts are dropped.
                    s = string.Format("{0}.{1}", info.FileMajorPart, info.FileMinorPart);
                    engineVersion = s;
                }
                else
                {
                    s = engineVersion;
                }

                if(string.IsNullOrEmpty(s)){
                    throw new Exception("Could not determine version of msi.dll");
                }
   
                return s;
            }
        }

        public static bool IsEngineVersion2OrLater()
        {
            // Parses only the first character of the version string, so "3.1" yields 3.
            return (int.Parse(EngineVersion[0].ToString()) >= 2);
        }

        public static bool IsEngineVersion3OrLater()
        {
            // Parses the whole "major.minor" string, so "4.5" gives Major 4.
            Version windowsInstallerEngineVersion = new Version(EngineVersion);
            return (windowsInstallerEngineVersion.Major >= 3);
        }
    }
}
