using System;
using System.Net;
using System.Net.Sockets;
using Dalnovik.Diagnostics;
using System.Globalization;

namespace Dalnovik.Net.WakeOnLan
{
    /// <summary>
    /// Static helper for building and sending Wake-on-LAN packets; the private constructor keeps it
    /// from being instantiated.
    /// </summary>
    public class WakeOnLan
    {
        private WakeOnLan() { }

        /// <summary>
        /// Sends Wake-ON-LAN magic packets to the broadcast address on port 7
        /// with a subnet mask of 255.255.255.255
        /// </summary>
        /// <param name="macAddress">Xxxxxxxxxxxx, no : or - allowed, upper or lower case</param>
        public static void WakeUp(string macAddress)
        {
            Tracer.LogEntrance(macAddress);
            WakeUp(macAddress, IPAddress.Parse("255.255.255.255"), IPAddress.Broadcast, 7);
            Tracer.LogExit();
        }

        /// <summary>
        /// Sends Wake-ON-LAN magic packets to the broadcast address on the specified port
        /// with a subnet mask of 255.255.255.255
        /// </summary>
        /// <param name="macAddress">Xxxxxxxxxxxx, no : or - allowed, upper or lower case</param>
        /// <param name="port">The port to send the packet on</param>
        public static void WakeUp(string macAddress, int port)
        {
            Tracer.LogEntrance(macAddress, port);
            // Same target as the port-7 overload; only the port differs.
            WakeUp(macAddress, IPAddress.Parse("255.255.255.255"), IPAddress.Broadcast, port);
            Tracer.LogExit();
        }

        /// <summary>
        /// Sends Wake-ON-LAN magic packets to the broadcast address on port 7
        /// </summary>
        /// <param name="macAddress">Xxxxxxxxxxxx, no : or - allowed, upper or lower case</param>
        /// <param name="ipAdress">The local ip address of this computer</param>
        /// <param name="subnetAddress">The local subnet mask of this computer</param>
        public static void WakeUp(string macAddress, IPAddress ipAdress, IPAddress subnetAddress)
        {
            Tracer.LogEntrance(macAddress, ipAdress, subnetAddress);
            WakeUp(macAddress, ipAdress, subnetAddress, 7);
            Tracer.LogExit();
        }

        /// <summary>
        /// Sends Wake-ON-LAN magic packets to the broadcast address on the specified port
        /// </summary>
        /// <param name="macAddress">Xxxxxxxxxxxx, no : or - allowed, upper or lower case</param>
        /// <param name="ipAdress">The local ip address of this computer</param>
        /// <param name="subnetAddress">The local subnet mask of this computer</param>
        /// <param name="port">The port to send the packet on</param>
        public static void WakeUp(string macAddress, IPAddress ipAdress, IPAddress subnetAddress, int port)
        {
            Tracer.LogEntrance(macAddress, ipAdress, subnetAddress, port);
            // Validate before building the packet: CreateMagicPacket reads six two-character
            // slices and needs exactly 12 characters.
            if (!IsValidMacAddress(macAddress))
            {
                ArgumentException exception = new ArgumentException("The MAC address is not valid, valid addresses contains 12 alphanumeric characters and no ':' or '-', for example 00B0D0BE7435", "macAddress");
                Tracer.LogExit(exception);
                throw exception;
            }

            IPAddress subnetBroadcastAddress = GetBroadcastAddress(ipAdress, subnetAddress);
            SendMagicPacket(macAddress, subnetBroadcastAddress, port);
            Tracer.LogExit();
        }

        /// <summary>
        /// Creates and sends magic packet of Wake on LAN.
        /// </summary>
        /// <param name="macAddress">Xxxxxxxxxxxx, no : or - allowed, upper or lower case</param>
        /// <param name="subnetBroadcastAddress">The local subnet broadcast address of this computer</param>
        /// <param name="port">The port to send the packet on</param>
        private static void SendMagicPacket(string macAddress, IPAddress subnetBroadcastAddress, int port)
        {
            Tracer.LogEntrance(macAddress, subnetBroadcastAddress, port);
            IPEndPoint endPoint = new IPEndPoint(subnetBroadcastAddress, port);
            byte[] magicPacket = CreateMagicPacket(macAddress);
            UdpClient client = new UdpClient();
            // Without EnableBroadcast the socket refuses to send to a broadcast address and Send
            // throws a SocketException.
            client.EnableBroadcast = true;
            client.Send(magicPacket, magicPacket.Length, endPoint);
            client.Close();
            Tracer.LogExit();
        }

        /// <summary>
        /// Indicates wether the specified string is a valid MAC address.
        /// Valid MAC-addresses contains 12 alphanumeric characters and no ':' or '-'.
        /// </summary>
        /// <param name="macAddress">MAC-address to validate</param>
        /// <returns>True if MAC-address is valid, otherwise false</returns>
        private static bool IsValidMacAddress(string macAddress)
        {
            Tracer.LogEntrance(macAddress);
            bool result = false;
            char[] invalidCharacters = { ':', '-' };

            if (macAddress.Length == 12 && macAddress.IndexOfAny(invalidCharacters) == -1)
            {
                result = true;
            }
            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Creates the magic packet of Wake on LAN.
        /// </summary>
        /// <param name="macAddress">Xxxxxxxxxxxx, no : or - allowed, upper or lower case</param>
        /// <returns>The magic packet.</returns>
        private static byte[] CreateMagicPacket(string macAddress)
        {
            int index = 0; 
            // 102 bytes = 6 sync bytes of 0xFF plus 16 copies of the 6-byte MAC (6 + 16 * 6).
            byte[] magicPacket = new byte[102];

            for (int i = 0; i < 6; i++)
            {
                magicPacket[index++] = 0xFF;
            }

            for (int i = 0; i < 16; i++)
            {
                // Restart at the first character for each of the 16 copies.
                int ii = 0;
                for (int j = 0; j < 6; j++)
                {
                    // Each pair of hex characters becomes one byte, upper or lower case, e.g.
                    // "00B0D0BE7435" gives 0x00 0xB0 0xD0 0xBE 0x74 0x35.
                    magicPacket[index++] = byte.Parse(macAddress.Substring(ii, 2), NumberStyles.HexNumber);
                    ii += 2;
                }
            }
            return magicPacket;   
        }

        /// <summary>
        /// Calculates the local subnet broadcast address for the computer.
        /// </summary>
        /// <param name="ipAddress">IP address of the computer</param>
        /// <param name="subnet">Subnet address of the computer</param>
        /// <returns>Subnet broadcast address.</returns>
        private static IPAddress GetBroadcastAddress(IPAddress ipAddress, IPAddress subnet)
        {
            // Sample:
            //
            //  192.168.  0.  2 = ipAddress
            //  255.255.  0.  0 = subnet mask
            // -----------------
            //  192.168.255.255 = subnet broadcast address
            Tracer.LogEntrance(ipAddress, subnet);
            // Both addresses must be IPv4, because only the first four bytes are read. XOR and OR
            // act on each byte separately, so the byte order used for the conversion does not
            // change the result bytes.
            uint invertedSubnetMask = BitConverter.ToUInt32(subnet.GetAddressBytes(), 0);
            //Invert subnet mask
            invertedSubnetMask = invertedSubnetMask ^ uint.MaxValue;

            uint ip = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0); 
            uint broadcastAddress = ip | invertedSubnetMask;
            IPAddress result = new IPAddress(broadcastAddress); 
            Tracer.LogExit(result);
            return result;
        }
    }
}
