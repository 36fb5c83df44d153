/*
 * Wraps the dhcpsapi.dll client API. It uses it to list DHCP servers registered in Active
 * Directory and to look up a client lease by host name. GetDsDhcpServers walks the native server
 * array returned by DhcpEnumServers and turns each address into a dotted string.
 * FindComputerInformationByName builds every capitalization variant of the name's dot-separated
 * parts and queries the server with each variant in turn. It stops at the first success, skips
 * variants that fail with the JET error code, and throws on any other code. The native client
 * record is then converted into managed IPAddress values and a hex MAC string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.Net
{
    /// <summary>
    /// Exposes some interesting parts of the interop API to Microsoft's DHCP server service
    /// </summary>
    public class DhcpServer
    {
        /// <summary>
        /// As a class, this is marshaled as a pointer to the structure, which is the form
        /// DhcpGetClientInfo takes for its search argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DhcpSearchInfo
        {
            public DhcpClientSearchTypes SearchType;
            public string ClientName;
        }

        /// <summary>
        /// The numeric values 0, 1 and 2 go to native code, so the member order must not change.
        /// </summary>
        public enum DhcpClientSearchTypes
        {
            DhcpClientIpAddress,
            DhcpClientHardwareAddress,
            DhcpClientName,
        };

        public struct DhcpClientInformation
        {
            public string ClientHardwareAddress;
            public IPAddress ClientIpAddress;
            public string ClientName;
            public IPAddress SubnetMask;
        }

        public struct DhcpDsServers
        {
            public int flags;
            public int numElements;
            public IntPtr dchpServers;
        }

        public struct DhcpBinaryData
        {
            public UInt32 DataLength;
            public IntPtr Data;
        }

        public struct DhcpDsServer
        {
            public int Version;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ServerName;
            public int ServerAddress;
            public int Flags;
            public int State;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DsLocation;
            public int DsLocType;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DhcpHostInfo
        {
            public int IpAddress;
            public string NetBiosName;
            public string HostName;
        }

        /// <summary>
        /// PtrToStructure copies this record straight from native memory. Field order and types
        /// must match the native layout, or every later field is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct NativeDhcpClientInfo
        {
            public UInt32 ClientIpAddress; //uint
            public UInt32 SubnetMask; //uint
            public DhcpBinaryData ClientHardwareAddress;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ClientName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ClientComment;
            public DhcpDateTime ClientLeaseExpires;
            public DhcpHostInfo OwnerHost;
        }

        [StructLayout(LayoutKind.Sequential, Size = 8)]
        public class DhcpIpArray
        {
            public int NumElements;
            public IntPtr Elements;
        }

        public struct DhcpDateTime
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        [DllImport("dhcpsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DhcpGetVersion([MarshalAs(UnmanagedType.LPWStr)] string serverIpAddress, out int majorVersion, out int minorVersion);

        [DllImport("dhcpsapi.dll", SetLastError = true)]
        public static extern int DhcpEnumServers
        (
            int flags,
            IntPtr info,
            ref IntPtr servers,
            IntPtr callbackFunction,
            IntPtr callbackData
        );

        [DllImport("dhcpsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DhcpEnumSubnets([MarshalAs(UnmanagedType.LPWStr)] string serverIpAddress, ref int resumeHandle, int preferredMaximum, out DhcpIpArray enumInfo, out int elementsRead, out int elementsTotal);

        [DllImport("dhcpsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DhcpGetClientInfo([MarshalAs(UnmanagedType.LPWStr)] string serverIpAddress, DhcpSearchInfo searchInfo, out IntPtr clientInfo);

        /// <summary>
        /// Returns server addresses as dotted strings. If the native call fails, the error code is
        /// logged and an empty list is returned. An exception during the walk is logged, and the
        /// addresses collected so far are returned.
        /// </summary>
        public static List<string> GetDsDhcpServers()
        {
            Tracer.LogEntrance();
            var list = new List<string>();
            try
            {
                var infoPtr = new IntPtr();

                Tracer.Log("Get all DHCP servers from Active Directory...");
                var callResult = DhcpEnumServers(0, IntPtr.Zero, ref infoPtr, IntPtr.Zero, IntPtr.Zero);
                if (callResult != 0)
                {
                    var lastError = Marshal.GetLastWin32Error();
                    Tracer.Log("DhcpEnumServers failed with errorcode '{0}'", lastError);
                }
                else
                {
                    // The header holds the element count and a pointer to a contiguous array of
                    // server records.
                    var dhcpdsServers = (DhcpDsServers) Marshal.PtrToStructure(infoPtr, typeof (DhcpDsServers));
                    Tracer.Log("Found '{0}' DHCP servers", dhcpdsServers.numElements);
                    if (dhcpdsServers.numElements > 0)
                    {
                        var array = new DhcpDsServer[dhcpdsServers.numElements];
                        var serverStruct = dhcpdsServers.dchpServers;
                        for (var i = 0; i < dhcpdsServers.numElements; i++)
                        {
                            array[i] = (DhcpDsServer) Marshal.PtrToStructure(serverStruct, typeof (DhcpDsServer));
                            // The native value holds the first octet in its high byte, while
                            // IPAddress(long) reads the long's low byte as the first octet. On a
                            // little-endian machine the swap turns 0xC0A8010A into 0x0A01A8C0,
                            // which is 192.168.1.10. The cast through uint keeps addresses whose
                            // first octet is 128 or more from becoming a negative long, which
                            // IPAddress rejects.
                            long netShortAddress = (uint) IPAddress.NetworkToHostOrder(array[i].ServerAddress);
                            var address = new IPAddress(netShortAddress);

                            Tracer.Log("Found DHCP server '{0}' with IP address '{1}'", array[i].ServerName, address.ToString());
                            list.Add(address.ToString());

                            Tracer.Log("Get next server in the array");
                            // This moves to the next record by the marshaled size of one
                            // DhcpDsServer, because the records sit back to back.
                            serverStruct = serverStruct + Marshal.SizeOf(typeof (DhcpDsServer));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Log(ex);
            }
            Tracer.LogExit(list);
            return list;
        }

        /// <summary>
        /// If no call hands back a client pointer, the default struct is returned with every field
        /// null. A null computerName fails at the Split in CeateHeuristicNames.
        /// </summary>
        public static DhcpClientInformation FindComputerInformationByName(string serverIpAddress, string computerName)
        {
            Tracer.LogEntrance(serverIpAddress, computerName);
            var clientInformation = new DhcpClientInformation();
            var ptrClientInfo = IntPtr.Zero;

            foreach (var heuristicName in CeateHeuristicNames(computerName))
            {
                var clientInfo = new DhcpSearchInfo { ClientName = heuristicName, SearchType = DhcpClientSearchTypes.DhcpClientName };

                if (Tracer.Enabled)
                {
                    Tracer.Log("Query DHCP server '{0}' for client '{1}'", serverIpAddress, computerName);
                }
                var callResult = DhcpGetClientInfo(serverIpAddress, clientInfo, out ptrClientInfo);

                if (Tracer.Enabled)
                {
                    Tracer.Log("DhcpGetClientInfo returned '{0}'", callResult);
                }

                if (callResult == 0 /*DhcpErrorCode.ERROR_SUCCESS*/)
                {
                    break;
                }

                // On this code the next capitalization variant is tried. Any other nonzero code is
                // thrown at once as a Win32Exception carrying that code.
                if (callResult == 20013 /*DhcpErrorCode.ERROR_DHCP_JET_ERROR*/)
                    continue;

                var win32Exception = new System.ComponentModel.Win32Exception(callResult);

                Tracer.LogExit(win32Exception);
                throw win32Exception;
            }

            if (ptrClientInfo != IntPtr.Zero)
            {
                var nativeClientInfo = (NativeDhcpClientInfo) Marshal.PtrToStructure(ptrClientInfo, typeof (NativeDhcpClientInfo));

                if (Tracer.Enabled)
                {
                    Tracer.Log("NativeDhcpClientInfo: Name: {3}, IP:0x{0:x}, Subnet: 0x{1:x}, Mac: {2}", nativeClientInfo.ClientIpAddress, nativeClientInfo.SubnetMask, ConvertDhcpBinaryDataToMacAddress(nativeClientInfo.ClientHardwareAddress), nativeClientInfo.ClientName);
                }

                clientInformation.ClientName = nativeClientInfo.ClientName;

                // The same byte-order handling as in GetDsDhcpServers applies to both the client
                // address and the subnet mask.
                long netShortAddress = (uint) IPAddress.NetworkToHostOrder((int) nativeClientInfo.ClientIpAddress);
                clientInformation.ClientIpAddress = new IPAddress(netShortAddress);

                long netShortSubnet = (uint) IPAddress.NetworkToHostOrder((int) nativeClientInfo.SubnetMask);

                clientInformation.SubnetMask = new IPAddress(netShortSubnet);

                clientInformation.ClientHardwareAddress = ConvertDhcpBinaryDataToMacAddress(nativeClientInfo.ClientHardwareAddress);
            }

            Tracer.LogExit();
            return clientInformation;
        }

        /// <summary>
        /// Create hostnames which use different capitalization conventions and domain extensions
        /// </summary>
        /// <param name="computerName">hostname</param>
        /// <returns></returns>
        static List<string> CeateHeuristicNames(string computerName)
        {
            Tracer.LogEntrance(computerName);

            // Each dot-separated label gets its own capitalization, so a name with n labels yields
            // 3^n candidates.
            var nameParts = computerName.Split('.');

            List<string> result = GetCapitalizationVersions(nameParts, ".");

            Tracer.LogExit(result);
            return result;
        }

        // Downlevel DHCP servers and Windows 2000 do not handle UTF-8 strings 
        // correctly and convert the strings to lower case. To work around this, the following enumerator is used first
        // If search by name lowercase / uppercase fails, then query DHCP server again by utilizing multiple case combinations

        //Issue #23105: Asset Location DHCP search failed with a .local Domain, Device located with DHCP AD service
        //we create an expanded list of hostnames:
        // host.domain.local
        // HOST.DOMAIN.local
        // Host.Domain.local
        // host.domain.LOCAL
        // HOST.DOMAIN.LOCAL
        // Host.Domain.LOCAL
        // etc.

        private static List<string> GetCapitalizationVersions(IList<string> nameParts, string separator)
        {
            // This builds the Cartesian product of per-part variants in rule order Lower, Upper,
            // StartingUpper, with the first part varying slowest. For "pc.corp" there are nine
            // names, starting "pc.corp", "pc.CORP", "pc.Corp", "PC.corp". Empty parts, such as the
            // one after a trailing dot, stay empty under all three rules and produce duplicate
            // names.
            Tracer.LogEntrance(nameParts, separator);

            // Enum.GetValues returns the rules sorted by value, and this order fixes the order in
            // which names are tried.
            var rules = Enum.GetValues(typeof(CapitalizationRule)).Cast<int>().Select(v => (CapitalizationRule)v).ToList();

            var allCombinations = nameParts.Select(n => rules.Select(r => GetCapitalizedString(n, r))).ToList();

            IEnumerable<string> result = allCombinations.First();

            foreach (var subParts in allCombinations.Skip(1))
            {
                // The query is deferred until ToList, and each pass captures that iteration's
                // subParts. One name per existing prefix is appended for every variant of the next
                // part.
                result = result.SelectMany(n => subParts.Select(s => n + separator + s));
            }

            return result.ToList();
        }

        /// <summary>
        /// Applies capitalization rule to a string
        /// </summary>
        /// <param name="value">a string to be capitalized</param>
        /// <param name="rule">a capitalization rule to be applied</param>
        /// <returns>capitalized strings</returns>
        private static string GetCapitalizedString(string value, CapitalizationRule rule)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            switch (rule)
            {
                case CapitalizationRule.Lower:
                    return value.ToLower();
                case CapitalizationRule.Upper:
                    return value.ToUpper();
                case CapitalizationRule.StartingUpper:
                    {
                        // StartingUpper uppercases the first character and lowercases the rest.
                        // For example, "dOMAIN" becomes "Domain", and a single-character value is
                        // only uppercased.
                        var s = value.First().ToString().ToUpper();

                        if (value.Length == 1)
                        {
                            return s;
                        }

                        return s + value.Substring(1).ToLower();
                    }
                default:
                    return value;
            }
        }

        private enum CapitalizationRule
        {
            Lower = 0,
            Upper = 1,
            StartingUpper = 2
        }

        /// <summary>
        /// Each byte is written as two uppercase hex digits with no separator. For example, bytes
        /// 00 1A 2B give "001A2B", and a zero DataLength gives an empty string.
        /// </summary>
        private static string ConvertDhcpBinaryDataToMacAddress(DhcpBinaryData binaryData)
        {
            string resultString = "";
            for (int i = 0; binaryData.DataLength > i; i++)
            {
                resultString += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", Marshal.ReadByte(binaryData.Data, i));
            }

            return resultString;
        }
    }


}
