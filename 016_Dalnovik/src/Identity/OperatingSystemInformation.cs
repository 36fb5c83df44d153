/*
 * Classifies a machine's operating system into an OperatingSystemFamily value and a display name,
 * using the product type, version, NT flag, R2 flag and service pack read from an
 * IOperatingSystemInformationProvider. Two factories choose the source: a WMI-backed provider for
 * a named remote computer, or a provider for the local machine; the constructor also accepts any
 * provider. Nothing is cached here, so each property reads the provider again on every access, and
 * the family is recomputed each time DisplayName or ToString is called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Security;
using System.ServiceProcess;
using Dalnovik.Diagnostics;
using Version=System.Version;

namespace Dalnovik.Identity
{
    public class OperatingSystemInformation
    {
        /// <summary>
        /// Sole source of raw data; every property below delegates to it.
        /// </summary>
        readonly IOperatingSystemInformationProvider _provider;

        /// <summary>
        /// The computer name is passed to the WMI provider unchanged; this class does no checking
        /// of it.
        /// </summary>
        public static OperatingSystemInformation FromRemoteByWmi(string computerName)
        {
            IOperatingSystemInformationProvider provider = new WmiOperatingSystemInformationProvider(computerName);
            return new OperatingSystemInformation(provider);
        }

        public static OperatingSystemInformation FromLocal()
        {
            IOperatingSystemInformationProvider provider = new LocalOperatingSystemInformationProvider();
            return new OperatingSystemInformation(provider);
        }

        public OperatingSystemInformation(IOperatingSystemInformationProvider provider)
        {
            _provider = provider;
        }

        public bool IsServerOS
        {
            // Any product type other than WorkStation counts as a server; the cast compares the
            // provider's integer with the enum value.
            get { return (_provider.ProductType != (int) ProductType.WorkStation); }
        }

        public Version Version
        {
            get { return _provider.Version; }
        }

        public bool IsDomainController
        {
            get { return _provider.ProductType == (int) ProductType.DomainController; }
        }

        public OperatingSystemFamily OperatingSystemFamily
        {
            get
            {
                // Non-NT systems skip every version check and end as Unknown.
                if (_provider.IsWinNT)
                {
                    // Major version 5 means Windows 2000 or Windows XP or Windows Server 2003
                    if (_provider.Version.Major == 5)
                    {
                        // Minor 0 splits on server versus workstation, and minor 1 always gives
                        // XP. Minor 2 gives XP on a workstation and Server 2003 or 2003 R2 on a
                        // server. Any other minor falls out of the switch and, because the later
                        // checks need major 6 or above, ends as Unknown; for example, 5.3 gives
                        // Unknown.
                        switch (_provider.Version.Minor)
                        {
                            case 0:
                                if (IsServerOS)
                                {
                                    return OperatingSystemFamily.WindowsServer2000;
                                }
                                else
                                {
                                    return OperatingSystemFamily.Windows2000;
                                }
                            case 1:
                                return OperatingSystemFamily.WindowsXP;
                            case 2:
                                if (IsServerOS)
                                {
                                    // The R2 flag is consulted only in this 5.2 server case.
                                    if (!_provider.IsR2)
                                    {
                                        return OperatingSystemFamily.WindowsServer2003;
                                    }
                                    else
                                    {
                                        return OperatingSystemFamily.WindowsServer2003R2;
                                    }
                                }
                                else
                                {
                                    return OperatingSystemFamily.WindowsXP;
                                }
                        }
                    }

                    // Major version 6 means Windows Vista, Windows 7 or Windows Server 2008 (R2)
                    if (_provider.Version.Major == 6)
                    {
                        // Unlike major 5, an unlisted minor here returns UnknownFutureOS. For
                        // example, 6.2 on any product type gives UnknownFutureOS, while 6.1 on a
                        // server gives WindowsServer2008R2.
                        switch (_provider.Version.Minor)
                        {
                            case 0:
                                if (IsServerOS)
                                {
                                    return OperatingSystemFamily.WindowsServer2008;
                                }
                                else
                                {
                                    return OperatingSystemFamily.WindowsVista;
                                }
                            case 1:
                                if (IsServerOS)
                                {
                                    return OperatingSystemFamily.WindowsServer2008R2;
                                }
                                else
                                {
                                    return OperatingSystemFamily.Windows7;
                                }
                            default:
                                return OperatingSystemFamily.UnknownFutureOS;
                        }
                    }

                    //Major version is greater than 6 means an unknown future OS
                    if (_provider.Version.Major > 6)
                    {
                        // Any major version above 6, such as 10, is reported as a newer unknown
                        // system rather than plain Unknown.
                        return OperatingSystemFamily.UnknownFutureOS;
                    }
                }
                // Reached for non-NT systems, major versions below 5, and major-5 minors outside 0
                // to 2.
                return OperatingSystemFamily.Unknown;
            }
        }

        public string DisplayName
        {
            get { return GetDisplayName(OperatingSystemFamily); }
        }

        /// <summary>
        /// Static, so a family value can be named without a provider. Unknown, UnknownFutureOS and
        /// any other unlisted value fall to the default and read as "Unknown".
        /// </summary>
        public static string GetDisplayName(OperatingSystemFamily family)
        {
            switch (family)
            {
                case OperatingSystemFamily.Windows2000:
                    return "Windows 2000";
                case OperatingSystemFamily.WindowsXP:
                    return "Windows XP";
                case OperatingSystemFamily.WindowsVista:
                    return "Windows Vista";
                case OperatingSystemFamily.Windows7:
                    return "Windows 7";
                case OperatingSystemFamily.WindowsServer2000:
                    return "Windows Server 2000";
                case OperatingSystemFamily.WindowsServer2003:
                    return "Windows Server 2003";
                case OperatingSystemFamily.WindowsServer2003R2:
                    return "Windows Server 2003 R2";
                case OperatingSystemFamily.WindowsServer2008:
                    return "Windows Server 2008";
                case OperatingSystemFamily.WindowsServer2008R2:
                    return "Windows Server 2008 R2";
                default:
                    return "Unknown";
            }
        }

        public int ServicePackVersion
        {
            // Passed through as the provider's integer, with no mapping.
            get { return _provider.ServicePack; }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
