using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;

using Dalnovik.Diagnostics;
using Dalnovik.GPUpdate.Command.Properties;

namespace Dalnovik.Net
{
    /// <summary>Class for sending wakeup packages on a network.</summary>
    public class WakeOnLan
    {
        /// <summary>Private constructor to prevent instantiation of this static class.</summary>
        private WakeOnLan() { }


        /// <summary>Wakes up a remote network device. Will send the wakeup package to the
        /// broadcast address 255.255.255.255 on port 7.</summary>
        public static void WakeUp(string macAddress)
        {
            Tracer.LogEntrance(macAddress);
            // The broadcast address doubles as an all-ones mask, so its inverse is zero and the
            // target stays 255.255.255.255.
            WakeUp(macAddress, IPAddress.Parse("255.255.255.255"), IPAddress.Broadcast, 7);
            Tracer.LogExit();
        }

        /// <summary>Wakes up a remote network device. Will send the wakeup package to the
        /// broadcast address 255.255.255.255 on a given port.</summary>
        public static void WakeUp(string macAddress, int port)
        {
            Tracer.LogEntrance(macAddress, port);
            WakeUp(macAddress, IPAddress.Parse("255.255.255.255"), IPAddress.Broadcast, port);
            Tracer.LogExit();
        }

        /// <summary>Wakes up a remote network device. Will send the wakeup package based on
        /// the provided local network ip address and subnet. Will send packages on port 7.</summary>
        public static void WakeUp(string macAddress, IPAddress ipAdress, IPAddress subnetAddress)
        {
            Tracer.LogEntrance(macAddress, ipAdress, subnetAddress);
            WakeUp(macAddress, ipAdress, subnetAddress, 7);
            Tracer.LogExit();
        }

        /// <summary>Wakes up a remote network device. Will send the wakeup package based on
        /// the provided local network ip address and subnet. Will send packages on the provided port.</summary>
        public static void WakeUp(string macAddress, IPAddress ipAdress, IPAddress subnetAddress, int port)
        {
            Tracer.LogEntrance(macAddress, ipAdress, subnetAddress, port);

            // Only the length and the absence of ':' or '-' are checked. Non-hex characters pass
            // here and make byte.Parse throw a FormatException in CreateMagicPacket, before
            // anything is sent.
            if (!IsValidMacAddress(macAddress))
            {
                ArgumentException exception = new ArgumentException(Resources.WakeOnLan_TheMacAddressIsNotValid, "macAddress");
                Tracer.LogExit(exception);
                throw exception;
            }

            // The target is computed from the address and mask given; nothing is read from the
            // local adapters.
            IPAddress broadcastAddress = GetBroadcastAddress(ipAdress, subnetAddress);
            SendMagicPacket(macAddress, broadcastAddress, port);
            Tracer.LogExit();
        }


        /// <summary>Helper method for sending a magic package. The package will be broadcast on the provided network broadcast ip.</summary>
        private static void SendMagicPacket(string macAddress, IPAddress subnetBroadcastAddress, int port)
        {
            Tracer.LogEntrance(macAddress, subnetBroadcastAddress, port);

            // The caller's port is used as given; the overloads without a port pass 7.
            IPEndPoint ipEndPoint = new IPEndPoint(subnetBroadcastAddress, port);

            byte[] packet = CreateMagicPacket(macAddress);

            UdpClient client = new UdpClient();
            client.EnableBroadcast = true;
            client.Send(packet, packet.Length, ipEndPoint);
            client.Close();

            Tracer.LogExit();
        }

        /// <summary>Helper method for getting whether a provided physical address is valid. The provided address must not contain
        /// a ":" or "-" character and must be 12 characters long (so don't enter the full length 6 byte address here).</summary>
        private static bool IsValidMacAddress(string macAddress)
        {
            Tracer.LogEntrance(macAddress);

            bool returnValue = false;

            char[] splitChars = new char[] { ':', '-' };
            if (macAddress.Length == 12 && macAddress.IndexOfAny(splitChars) == -1)
            {
                returnValue = true;
            }

            Tracer.LogExit(returnValue);
            return returnValue;
        }

        /// <summary>Helper method for creating a magic packet. The actual format and length is specified in the WOL standard.</summary>
        private static byte[] CreateMagicPacket(string macAddress)
        {
            int index = 0;

            // A magic packet is 102 bytes (17 * 6): 6 bytes of 0xff followed by the 6-byte MAC
            // repeated 16 times.
            byte[] packet = new byte[17 * 6];

            // Set the first 6 bytes to 0xff
            for (int i = 0; i < 6; i++)
            {
                packet[index++] = 0xff;
            }

            // Set the following 16 (0 - 15) blocks with the physical address
            for (int i = 0; i < 16; i++)
            {
                // Reset for each repetition so every block re-reads the MAC from its first
                // character, e.g. "001122AABBCC" becomes 00 11 22 AA BB CC.
                int hexIndex = 0;
                for (int j = 0; j < 6; j++)
                {
                    packet[index++] = byte.Parse(macAddress.Substring(hexIndex, 2), NumberStyles.HexNumber);

                    hexIndex += 2;

                }
            }

            return packet;
        }

        /// <summary>
        /// Using the bitwise OR of the IPAddress and subnet masks formula. 
        /// 1. Flip the subnetmask to get the subnet mask inverse (~) 
        /// 2. Use bitwise OR (|) to combine the inverse mask with the IP adress which results in the Network’s broadcast address
        /// </summary>
        private static IPAddress GetBroadcastAddress(IPAddress ipAddress, IPAddress subnet)
        {
            Tracer.LogEntrance(ipAddress, subnet);

            uint addressInverted = BitConverter.ToUInt32(subnet.GetAddressBytes(), 0);
            // XOR with all ones is the bitwise inverse of the mask.
            addressInverted ^= 0xffffffff;

            uint address = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
            uint val = address | addressInverted;

            IPAddress returnValue = new IPAddress(val);

            Tracer.LogExit(returnValue);
            return returnValue;
        }

    }
}
