/*
 * Reads operating system facts about a named computer over WMI. Every property reads one field of
 * a single Win32_OperatingSystem instance, which OperatingSystem fetches from the computer's
 * root\cimv2 namespace and keeps in a field for later reads. Numbers are converted with the
 * invariant culture, and the version string is parsed into a Version.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Reports the operating system of a computer through WMI (Win32_OperatingSystem). The class is
    /// read once, on first use.
    /// </summary>
    public class WmiOperatingSystemInformationProvider : IOperatingSystemInformationProvider
    {
        /// <summary>
        /// Win32_OperatingSystem.OSType of the Windows NT family.
        /// </summary>
        private const int OSTypeWinNT = 18;

        private readonly string _computerName;
        private ManagementBaseObject _operatingSystem;

        /// <summary>
        /// The name goes into the \\{0}\root\cimv2 path unchanged and is not checked here, so a bad
        /// name only fails at the first property read.
        /// </summary>
        public WmiOperatingSystemInformationProvider(string computerName)
        {
            _computerName = computerName;
        }

        public int ProductType
        {
            get { return Convert.ToInt32(OperatingSystem["ProductType"], CultureInfo.InvariantCulture); }
        }

        public Version Version
        {
            // A value such as "6.1.7601" gives Major 6, Minor 1, Build 7601.
            get { return new Version((string)OperatingSystem["Version"]); }
        }

        /// <summary>
        /// Windows Server 2003 R2 reports "R2" as its OtherTypeDescription.
        /// </summary>
        public bool IsR2
        {
            // A missing (null) description compares unequal, giving false.
            get { return String.Equals((string)OperatingSystem["OtherTypeDescription"], "R2", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsWinNT
        {
            get { return Convert.ToInt32(OperatingSystem["OSType"], CultureInfo.InvariantCulture) == OSTypeWinNT; }
        }

        public int ServicePack
        {
            get { return Convert.ToInt32(OperatingSystem["ServicePackMajorVersion"], CultureInfo.InvariantCulture); }
        }

        private ManagementBaseObject OperatingSystem
        {
            get
            {
                if (_operatingSystem == null)
                {
                    Tracer.LogEntrance(_computerName);
                    var scope = new ManagementScope(String.Format(CultureInfo.InvariantCulture, @"\\{0}\root\cimv2", _computerName));
                    var query = new ObjectQuery("SELECT ProductType, Version, OtherTypeDescription, OSType, ServicePackMajorVersion FROM Win32_OperatingSystem");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        // First throws when the query returns no instance; with several, only the
                        // first is kept.
                        _operatingSystem = searcher.Get().Cast<ManagementBaseObject>().First();
                    }
                    Tracer.LogExit(_operatingSystem);
                }
                return _operatingSystem;
            }
        }
    }
}
