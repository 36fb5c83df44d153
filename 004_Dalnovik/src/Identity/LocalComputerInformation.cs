using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Dalnovik.Diagnostics;
using Dalnovik.Security;
using Microsoft.Win32;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Facts about the computer the process runs on.
    /// </summary>
    public static class LocalComputerInformation
    {
        /// <summary>
        /// Gets the flat (NetBIOS) name of the computer, for example "PC1".
        /// </summary>
        public static string FlatName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Gets the fully qualified DNS name of the computer, for example "pc1.example.local"; the
        /// host name alone when the computer has no primary DNS suffix.
        /// </summary>
        public static string DnsName
        {
            get
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                return String.IsNullOrEmpty(properties.DomainName) ? properties.HostName : properties.HostName + "." + properties.DomainName;
            }
        }

        /// <summary>
        /// Gets the distinguished name of the computer's account in the directory.
        /// </summary>
        /// <exception cref="System.ComponentModel.Win32Exception">The computer has no directory account (workgroup or stand-alone).</exception>
        public static string DistinguishedName
        {
            get { return Computer.GetComputerName(Diagnostics.ExtendedNameFormat.NameFullyQualifiedDN); }
        }

        /// <summary>
        /// Gets the processor architecture; Any when it cannot be queried.
        /// </summary>
        public static ProcessorArchitecture ProcessorArchitecture
        {
            get
            {
                switch (Computer.GetProcessorArchitecture())
                {
                    case Diagnostics.ProcessorArchitecture.x86:
                        return ProcessorArchitecture.x86;
                    case Diagnostics.ProcessorArchitecture.x64:
                        return ProcessorArchitecture.x64;
                    default:
                        return ProcessorArchitecture.Any;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current user runs with the rights of the local
        /// Administrators group.
        /// </summary>
        public static bool IsCurrentUserLocalAdmin
        {
            get { return Management.IsUserAnAdmin(); }
        }

        /// <summary>
        /// Checks whether a .NET Framework version is installed with at least a service pack level.
        /// </summary>
        /// <param name="version">The key name of the version under the NDP setup key, for example "v2.0.50727" or "v3.5".</param>
        /// <param name="servicePackVersion">The lowest service pack wanted, a whole number; null or empty for any.</param>
        /// <returns><c>true</c> if the version is installed with that service pack or a later one.</returns>
        public static bool IsDotNetFrameworkInstalled(string version, string servicePackVersion)
        {
            Tracer.LogEntrance(version, servicePackVersion);
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\" + version))
            {
                // A missing SP value counts as service pack 0.
                var result = key != null && (String.IsNullOrEmpty(servicePackVersion)
                    || Convert.ToInt32(key.GetValue("SP", 0), CultureInfo.InvariantCulture) >= int.Parse(servicePackVersion, CultureInfo.InvariantCulture));
                return Tracer.LogExit(result);
            }
        }

        /// <summary>
        /// Checks whether a service is installed.
        /// </summary>
        /// <param name="serviceName">The service name (not the display name), compared without regard to case.</param>
        /// <returns><c>true</c> if the service exists.</returns>
        public static bool ServiceExists(string serviceName)
        {
            Tracer.LogEntrance(serviceName);
            var result = ServiceController.GetServices().Any(service => String.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            return Tracer.LogExit(result);
        }
    }
}
