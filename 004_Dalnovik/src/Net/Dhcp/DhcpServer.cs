using System.Runtime.InteropServices;
using System.Net;
using System.ComponentModel;
using Dalnovik.Diagnostics;
using System;
using System.Collections.Generic;

namespace Dalnovik.Net.Dhcp
{
    /// <summary>
    /// Represent wrapper class around calls to DHCP service
    /// </summary>
    public class DhcpServer
    {
        #region DHCP dlls 
        /// <summary>
        /// Calls DhcpEnumSubnets in DHPCSAPI.DLL
        /// </summary>
        /// <param name="ServerIpAddress">IP for server being queried</param>
        /// <param name="ResumeHandle">Resumehandle</param>
        /// <param name="PreferredMaximum">Maximum number of entries</param>
        /// <param name="EnumInfo">Buffer that is returned by the call</param>
        /// <param name="ElementsRead">Number of elements read</param>
        /// <param name="ElementsTotal">total number of elements</param>
        [DllImport("dhcpsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DhcpEnumSubnets([MarshalAs(UnmanagedType.LPWStr)] string ServerIpAddress, ref int ResumeHandle,
            int PreferredMaximum, out DhcpIpArray EnumInfo, out int ElementsRead, out int ElementsTotal);

        /// <summary>
        /// Gets the version of a DHCP server
        /// </summary>
        /// <param name="ServerIpAddress">IP for server being queried</param>
        /// <param name="MajorVersion">Major version</param>
        /// <param name="MinorVersion">Minor version</param>
        [DllImport("dhcpsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DhcpGetVersion([MarshalAs(UnmanagedType.LPWStr)] string ServerIpAddress, out int MajorVersion, out int MinorVersion);

        /// <summary>
        /// Gets all Dhcp servers on the network
        /// </summary>
        /// <param name="flags">Flags</param>
        /// <param name="info">Points to the address of a DHCP call to be called with each enumerated server.</param>
        /// <param name="servers">Points to a pointer to an array of servers. If the function succeeds, this pointer points to an array of servers</param>
        /// <param name="callbackFunction">Specifies a pointer to a caller-supplied RPC procedure to be called with each enumerated server.</param>
        [DllImport("dhcpsapi.dll", SetLastError = true)]
        public static extern int DhcpEnumServers(
                    int flags,
                     System.IntPtr info,
                    ref System.IntPtr servers,
                    System.IntPtr callbackFunction,
                    System.IntPtr callbackData);

        /// <summary>
        /// Gets information about a client
        /// </summary>
        /// <param name="serverIpAddress">The IP address of the DHCP server that has the client record.</param>
        /// <param name="searchInfo">Specifies a query for the client record. </param>
        /// <param name="clientInfo">Specifies an allocated data structure that contains the client record. </param>
        /// <returns>ERROR_SUCCESS - Successs.
        /// ERROR_DHCP_INVALID_DHCP_CLIENT - The DHCP client record has been deleted. 
        /// Informational only. 
        /// All DHCP clients must renew. 
        /// ERROR_DHCP_SERVER_NAME_NOT_RESOLVED - Server name could not be resolved. 
        /// ERROR_DHCP_JET_ERROR - Internal database error. 
        /// ERROR_DHCP_SERVER_UNREACHABLE - Server name could not be contacted. 
        /// ERROR_DHCP_SERVICE_PAUSED - DHCP service is paused (no new leases). 
        /// ERROR_DHCP_SERVICE_STOPPED - DHCP service is stopped. 
        /// ERROR_DHCP_INVALID_SEARCH_TYPE - Unrecognized search kind
        /// </returns>
        [DllImport("dhcpsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DhcpGetClientInfo([MarshalAs(UnmanagedType.LPWStr)] string serverIpAddress, DhcpSearchInfo searchInfo, out System.IntPtr clientInfo);
        #endregion

        #region DHCP data structures 
        /// <summary>
        /// DhcpIpArray is the output buffer from DhcpEnumSubnets
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = CharSet.Auto, Size = 8)]
        public class DhcpIpArray
        {
            /// <summary>
            /// Number of elements in array
            /// </summary>
            public int NumElements;

            /// <summary>
            /// Pointer to buffer being output by function
            /// </summary>
            public System.IntPtr Elements;
        }

        /// <summary>
        /// DhcpSearchInfo is the query passed to DhcpGetClientInfo
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DhcpSearchInfo
        {
            /// <summary>
            /// Type of DHCP Client search
            /// </summary>
            public DhcpClientSearchTypes SearchType;

            /// <summary>
            /// Clients name of client being searched for
            /// </summary>
            public string ClientName;
        }

        /// <summary>
        /// Describes client search types
        /// </summary>
        public enum DhcpClientSearchTypes
        {
            /// <summary>
            /// Search using IpAddress
            /// </summary>
            DhcpClientIpAddress,

            /// <summary>
            /// Search using Hardware Address
            /// </summary>
            DhcpClientHardwareAddress,

            /// <summary>
            /// Search using client name
            /// </summary>
            DhcpClientName
        }

        /// <summary>
        /// Contains client information returned from DHCP server
        /// </summary>
        public struct DhcpClientInformation
        {
            /// <summary>
            /// IP Address
            /// </summary>
            public IPAddress clientIpAddress;
            /// <summary>
            /// Subnet mask
            /// </summary>
            public IPAddress subnetMask;
            /// <summary>
            /// Hardware address
            /// </summary>
            public string clientHardwareAddress;
            /// <summary>
            /// Name of client
            /// </summary>
            public string clientName;
        }

        /// <summary>
        /// Contains client information
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct NativeDhcpClientInfo
        {
            /// <summary>
            /// IP Address
            /// </summary>
            public int ClientIpAddress;

            /// <summary>
            /// Subnet Mask
            /// </summary>
            public int SubnetMask;

            /// <summary>
            /// Hardware Address
            /// </summary>
            public DhcpBinaryData ClientHardwareAddress;

            /// <summary>
            /// Client name
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string ClientName;

            /// <summary>
            /// Unsupported
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string ClientComment;

            /// <summary>
            /// Unsupported
            /// </summary>
            public DhcpDateTime ClientLeaseExpires;

            /// <summary>
            /// Unsupported
            /// </summary>
            public DhcpHostInfo OwnerHost;
        }

        /// <summary>
        /// Represents a date and time from the DHCP server as a 64-bit value split in two parts
        /// </summary>
        public struct DhcpDateTime
        {
            /// <summary>
            /// Lower end
            /// </summary>
            public uint dwLowDateTime;

            /// <summary>
            /// Higher end
            /// </summary>
            public uint dwHighDateTime;
        }

        /// <summary>
        /// Represents HardwareAddress from DHCP server
        /// </summary>
        public struct DhcpBinaryData
        {
            /// <summary>
            /// Length of data buffer
            /// </summary>
            public uint DataLength;

            /// <summary>
            /// Pointer to data buffer
            /// </summary>
            public System.IntPtr Data;
        }

        /// <summary>
        /// Represents some of the information about host
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DhcpHostInfo
        {
            /// <summary>
            /// IP Address
            /// </summary>
            public int IpAddress;

            /// <summary>
            /// NetBios Name
            /// </summary>
            public string NetBiosName;

            /// <summary>
            /// Hostname
            /// </summary>
            public string HostName;
        }

        /// <summary>
        /// Structure used in DhcpEnumServers
        /// </summary>
        public struct DhcpDsServers
        {
            public int flags;

            /// <summary>
            /// Number entries in the array of servers
            /// </summary>
            public int numElements;

            /// <summary>
            /// Pointer to the first element of an array of DhcpDsServer structures.
            /// </summary>
            public System.IntPtr dchpServers;

        }

        /// <summary>
        /// A DsServer struct is the server-side member of the DhcpDsServers structure, which is used to share DHPP server information.
        /// </summary>
        public struct DhcpDsServer
        {
            /// <summary>
            /// Specifies the version of the DHCP server object.
            /// </summary>
            public int Version;

            /// <summary>
            /// Pointer to string that represets the server name.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ServerName;

            /// <summary>
            /// Represents the IP address of the DHCP server.
            /// </summary>
            public int ServerAddress;

            /// <summary>
            /// Indicates the service state of the DHCP server. If the value of this member is 1, the DHCP server is running and available. If the value is 0, the server is down.
            /// </summary>
            public int Flags;

            /// <summary>
            /// Indicates the scope of the server using the same values used to specify a service locator (SRV) record's class field constants.
            /// </summary>
            public int State;

            /// <summary>
            /// Pointer to string that represents a location field in the RFC 1035-based DNS SRV record type. For more information, see Service Location.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DsLocation;

            /// <summary>
            /// Indicates that DsLocation represents a DNS SRV record, and the location field would not be valid otherwise.
            /// </summary>
            public int DsLocType;
        }

        #endregion

        /// <summary>
        /// Gets all DHCP servers registered in Active Directory
        /// </summary>
        /// <returns>List of DHCP servers</returns>
        public static List<string> GetDsDhcpServers()
        {
            Tracer.LogEntrance();
            List<string> serverList = new List<string>();
            try
            {
                IntPtr servers = IntPtr.Zero;

                Tracer.Log("Get all DHCP servers from Active Directory...");

                // Flags are 0 and no callback is passed, so the result comes back only through the
                // servers pointer.
                int err = DhcpServer.DhcpEnumServers(0x0, IntPtr.Zero, ref servers, IntPtr.Zero, IntPtr.Zero);

                if (err != 0)
                {
                    // Only logged. The method then returns an empty list rather than throwing.
                    int lastWin32Error = Marshal.GetLastWin32Error();
                    Tracer.Log("DhcpEnumServers failed with errorcode '{0}'", lastWin32Error);
                }
                else
                {
                    // The returned pointer refers to a DhcpDsServers header, and the server array
                    // is reached through its dchpServers field.
                    DhcpServer.DhcpDsServers dhcpDsServers =
                        (DhcpServer.DhcpDsServers)Marshal.PtrToStructure(servers, typeof(DhcpServer.DhcpDsServers));

                    Tracer.Log("Found '{0}' DHCP servers", dhcpDsServers.numElements);

                    if (dhcpDsServers.numElements > 0)
                    {
                        DhcpServer.DhcpDsServer[] dhcpServers = new DhcpServer.DhcpDsServer[dhcpDsServers.numElements];
                        IntPtr serverPtr = dhcpDsServers.dchpServers;
                        for (int ix = 0; ix < dhcpDsServers.numElements; ix++)
                        {
                            dhcpServers[ix] = (DhcpServer.DhcpDsServer)Marshal.PtrToStructure(serverPtr, typeof(DhcpServer.DhcpDsServer));
                            // DHCP addresses arrive as host-order integers, while IPAddress(long)
                            // expects network byte order. For example, 0x0A000001 is swapped to
                            // 0x0100000A, which gives 10.0.0.1. The uint cast keeps addresses with
                            // the top bit set from becoming negative longs.
                            long numAddress = (uint)IPAddress.NetworkToHostOrder(dhcpServers[ix].ServerAddress);
                            IPAddress serverAddress = new IPAddress(numAddress);
                            Tracer.Log("Found DHCP server '{0}' with IP address '{1}'", dhcpServers[ix].ServerName, serverAddress.ToString());
                            serverList.Add(serverAddress.ToString());
                            Tracer.Log("Get next server in the array");
                            // Moves to the next element, because the native array is laid out
                            // contiguously with no padding beyond the struct size.
                            serverPtr = IntPtr.Add(serverPtr, Marshal.SizeOf(typeof(DhcpServer.DhcpDsServer)));
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any exception is swallowed, so callers get the servers collected up to that
                // point.
                Tracer.Log(ex);
            }
            Tracer.LogExit(serverList);
            return serverList;
        }

        /// <summary>
        /// Queries a DHCP server for a clients details based on the computer name
        /// </summary>
        /// <param name="serverIpAddress">The DHCP server to query</param>
        /// <param name="computerName">The client to look for</param>
        /// <returns>Details about the client</returns>
        /// <example>
        /// <code>
        /// DhcpServer.DhcpClientInformation compInfo = DhcpServer.FindComputerInformationByName(ipAddress, computerName);
        /// Console.WriteLine("Client-name found on DHCP server: " + compInfo.clientName);
        /// Console.WriteLine("Client-IP found on DHCP server: " + compInfo.clientIpAddress.ToString());
        /// Console.WriteLine("Client MAC found on DHCP server: " + compInfo.clientHardwareAddress);
        /// </code>
        /// </example>        
        public static DhcpClientInformation FindComputerInformationByName(string serverIpAddress, string computerName)
        {
            Tracer.LogEntrance(serverIpAddress, computerName);
            DhcpClientInformation cleintInformation = new DhcpClientInformation();
            DhcpSearchInfo searchInfo = new DhcpSearchInfo();
            searchInfo.ClientName = computerName;
            // The search is by client name only, so matching depends on the name the DHCP server
            // holds for the lease.
            searchInfo.SearchType = DhcpClientSearchTypes.DhcpClientName;
            if (Tracer.Enabled)
                Tracer.Log("Query DHCP server '{0}' for client '{1}'", serverIpAddress, computerName);

            IntPtr tempPtr;
            int hr = DhcpGetClientInfo(serverIpAddress, searchInfo, out tempPtr);
            if (Tracer.Enabled)
                Tracer.Log("DhcpGetClientInfo returned '{0}'", hr);
            switch (hr)
            {
                case 0:
                // 20013 is handled exactly like success. The record is read if present, and no
                // exception is thrown.
                case 20013:
                    // With a null buffer, a default struct is returned whose address and name
                    // fields are null.
                    if (tempPtr != IntPtr.Zero)
                    {
                        DhcpServer.NativeDhcpClientInfo nativeCode =
                            (DhcpServer.NativeDhcpClientInfo)Marshal.PtrToStructure(tempPtr, typeof(DhcpServer.NativeDhcpClientInfo));
                        if (Tracer.Enabled)
                            Tracer.Log("NativeDhcpClientInfo: Name: {3}, IP:0x{0:x}, Subnet: 0x{1:x}, Mac: {2}", nativeCode.ClientIpAddress,
                                nativeCode.SubnetMask, ConvertDhcpBinaryDataToMacAddress(nativeCode.ClientHardwareAddress), nativeCode.ClientName);

                        cleintInformation.clientName = nativeCode.ClientName;
                        // Same byte-order conversion as for server addresses. Both the IP address
                        // and the mask are host-order integers.
                        long numAddress = (uint)IPAddress.NetworkToHostOrder(nativeCode.ClientIpAddress);
                        cleintInformation.clientIpAddress = new IPAddress(numAddress);
                        long subnetMask = (uint)IPAddress.NetworkToHostOrder(nativeCode.SubnetMask);
                        cleintInformation.subnetMask = new IPAddress(subnetMask);
                        cleintInformation.clientHardwareAddress = ConvertDhcpBinaryDataToMacAddress(nativeCode.ClientHardwareAddress);
                    }
                    Tracer.LogExit();
                    return cleintInformation;
            }
            // Every other result code is raised as a Win32Exception carrying that code.
            Win32Exception win32Exception = new Win32Exception(hr);
            Tracer.LogExit(win32Exception);
            throw win32Exception;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits with no separators. For example, bytes 00
        /// 1A 2B give "001A2B". The result is empty when DataLength is 0.
        /// </summary>
        private static string ConvertDhcpBinaryDataToMacAddress(DhcpBinaryData binaryData)
        {
            string result = "";
            for (int i = 0; binaryData.DataLength > i; i++)
            {
                result += string.Format("{0:X2}", Marshal.ReadByte(binaryData.Data, i));
            }
            return result;
        }
    }
}
