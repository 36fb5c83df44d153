/*
 * Reports facts about one server wrapped as a ComputerIdentity: its processor address width, read
 * through a WMI query, and the file version of one of two DLLs, read over the admin$ share. Both
 * values are computed on first read and cached in fields, failures included. The static WMI
 * helpers build a scope whose impersonation settings depend on whether the target is the local
 * machine. A separate helper reads a value from a remote machine's 64-bit registry view, using
 * reflection on RegistryKey internals and a direct RegOpenKeyEx call.
 */
using System;
using Dalnovik.Identity;
using System.Management;
using Microsoft.Win32;
using Dalnovik.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;

namespace Dalnovik.SetupAssistant
{
    public class Sentinel
    {
        private readonly ComputerIdentity _server;
        /// <summary>
        /// Undefined means "not yet queried"; any other result, Unknown included, is kept, so a
        /// failed query is not repeated.
        /// </summary>
        private ServerArchitecture _architecture = ServerArchitecture.Undefined;
        private string _version;

        public Sentinel(ComputerIdentity server)
        {
            _server = server;
        }

        public ServerArchitecture Architecture
        {
            get
            {
                if (_architecture == ServerArchitecture.Undefined)
                {
                    _architecture = GetServerArchitecture(_server);
                }
                return _architecture;
            }
        }

        public string ServerName
        {
            get
            {
                return _server.DnsName.Value;
            }
        }

        public string Version
        {
            get
            {
                // A null field means not yet read; whatever text results, including the error
                // texts, is cached for later reads.
                if (_version == null)
                {
                    try
                    {
                        string version = GetSentinelVersion(_server.DnsName.Value);
                        // A null version means that neither DLL was found.
                        _version = version ?? "Not installed";
                    }
                    catch (System.Security.SecurityException)
                    {
                        // SecurityException maps to "Access denied"; every other exception is
                        // caught after it and maps to "Connection error".
                        _version = "Access denied";
                    }
                    catch (Exception)
                    {
                        _version = "Connection error";
                    }
                }
                return _version;
            }
        }


        public static string GetSentinelVersion(string serverName)
        {
            Tracer.LogEntrance();

            string retVal = null;

            // Builds the UNC path to System32 through the admin$ share, e.g. server "srv01" gives
            // \\srv01\admin$\System32.
            string sentinelPath2k12 = string.Format(CultureInfo.InvariantCulture, "\\\\{0}\\admin$\\System32", serverName);
            string legacyDllFilePath = Path.Combine(sentinelPath2k12, "SPP3Flt.dll");
            string cbDllFilePath = Path.Combine(sentinelPath2k12, "SppFilter.dll");

            if (Tracer.Enabled)
            {
                Tracer.Log("The full path to the legacy sentinel file is '{0}'.", legacyDllFilePath);
                Tracer.Log("The full path to the sentinel file is '{0}'.", cbDllFilePath);
            }

            // The returned list is discarded; the call touches the folder so that an unreachable
            // share or denied access throws here, whereas File.Exists below simply returns false
            // on such errors.
            Directory.GetFiles(sentinelPath2k12, "*.accesstest", SearchOption.TopDirectoryOnly);

            // SppFilter.dll is preferred; SPP3Flt.dll is checked only when it is absent, and null
            // is returned when neither exists.
            if (File.Exists(cbDllFilePath))
            {
                retVal = GetFileVersion(cbDllFilePath);
            }
            else if (File.Exists(legacyDllFilePath))
            {
                retVal = GetFileVersion(legacyDllFilePath);
            }


            Tracer.LogExit(retVal);
            return retVal;
        }

        private static string GetFileVersion(string filePath)
        {
            Tracer.LogEntrance(filePath);
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
            string version = fileVersionInfo.FileVersion.Replace(',', '.');

            if (Tracer.Enabled)
            {
                Tracer.Log("The file version is '{0}'.", version);
            }

            return Tracer.LogExit(version);
        }

        /// <summary>
        /// Binds a ManagementClass for the given class name to the scope built by GetWmiScope.
        /// </summary>
        public static ManagementClass GetWmiClass(string className, ComputerIdentity computer)
        {
            ManagementScope wmiScope = GetWmiScope(computer);
            ManagementPath managementPath = new ManagementPath(className);
            ManagementClass managementClass = new ManagementClass(wmiScope, managementPath, null);

            return managementClass;
        }

        public static ServerArchitecture GetServerArchitecture(ComputerIdentity computer)
        {
            Tracer.LogEntrance(computer);
            ServerArchitecture retVal;
            try
            {
                var searcher = RunWmiQuery("SELECT * FROM Win32_Processor", computer);
                String colSize = null;

                foreach (ManagementObject os in searcher)
                {
                    var size = os.Properties["AddressWidth"];
                    colSize = size.Value.ToString();
                    break;
                }

                // Only the first processor is read. Any value other than "32", including null when
                // no processor is returned, counts as x64. Any exception gives Unknown.
                retVal = colSize == "32" ? ServerArchitecture.x86 : ServerArchitecture.x64;
            }
            catch
            {
               retVal = ServerArchitecture.Unknown;
            }

            return Tracer.LogExit(retVal);
        }

        internal static object GetRemote64BitValue(string computer, string subKey, string valueName)
        {
            // Reads the private hkey field of RegistryKey by reflection; GetField returns null
            // when the runtime's RegistryKey has no field by that name.
            FieldInfo fi = GetHkeyField();
            SafeHandle handle;
            using (RegistryKey hklmKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer))
            {
                handle = (SafeHandle)fi.GetValue(hklmKey);


                IntPtr handlePtr = handle.DangerousGetHandle();
                IntPtr sameAccessKey;
                // Opens subKey with query access in the 64-bit registry view, using the raw handle
                // of the remote HKLM key opened above; the result comes back as a raw handle.
                NativeMethods.RegOpenKeyEx(handlePtr, subKey, 0, NativeMethods.KeyQueryValue | NativeMethods.KeyWow6464Key, out sameAccessKey);

                // The raw handle is wrapped in a SafeRegistryHandle that owns it, so disposing the
                // wrapper closes the subkey before the remote HKLM key is closed.
                using (SafeHandle registryKey = CreateRegistrySafeHandle(sameAccessKey))
                {
                    // RegistryKey has no public constructor that takes a handle, so its non-public
                    // one is invoked; GetValue returns null when the value does not exist.
                    var registryProperty = (RegistryKey)Activator.CreateInstance(typeof(RegistryKey), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { registryKey, true }, null);
                    return registryProperty.GetValue(valueName);
                }
            }
        }

        private static ManagementObjectCollection RunWmiQuery(String query, ComputerIdentity computer)
        {
            ObjectQuery wmiQuery = new ObjectQuery(query);

            ManagementScope wmiScope = GetWmiScope(computer);

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiScope, wmiQuery);

            return searcher.Get();
        }

        private static ManagementScope GetWmiScope(ComputerIdentity computer)
        {
            ConnectionOptions options = new ConnectionOptions();

            // A case-insensitive match between the local machine name and the target's flat name
            // selects a local connection with plain impersonation and no authority.
            if (string.Compare(Environment.MachineName, computer.FlatName.Value, true, CultureInfo.InvariantCulture) == 0)
            {
                options.Impersonation = ImpersonationLevel.Impersonate;
            }
            else
            {
                options.Impersonation = ImpersonationLevel.Delegate;
                // Remote connections use delegation with a Kerberos authority that names the
                // domain and host, e.g. Kerberos:DOMAIN\SRV01.
                options.Authority = string.Format(CultureInfo.InvariantCulture, @"Kerberos:{0}\{1}", computer.DomainFlatName, computer.FlatName.Value);
            }

            // The scope always targets root\cimv2 on the flat name, for local and remote targets
            // alike.
            return new ManagementScope(string.Format(CultureInfo.InvariantCulture, @"\\{0}\root\cimv2", computer.FlatName.Value), options);
        }

        static SafeHandle CreateRegistrySafeHandle(IntPtr handle)
        {
            var assembly = typeof(SafeHandle).Assembly;
            // SafeRegistryHandle is looked up by name in the assembly that defines SafeHandle, and
            // its non-public (IntPtr, bool) constructor is called with true as the ownership flag.
            var type = assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
            var safeRegistryHandle = (SafeHandle)Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { handle, true }, null);
            return safeRegistryHandle;
        }

        static FieldInfo GetHkeyField()
        {
            var type = typeof(RegistryKey);
            FieldInfo fi = type.GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance);
            return fi;
        }


        private static class NativeMethods
        {
            /// <summary>
            /// Win32 access mask values KEY_QUERY_VALUE and KEY_WOW64_64KEY, combined with bitwise
            /// OR when the key is opened.
            /// </summary>
            public const int KeyQueryValue = 0x1;
            public const int KeyWow6464Key = 0x0100;

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int sam, out IntPtr phkResult);
        }
    }
}
