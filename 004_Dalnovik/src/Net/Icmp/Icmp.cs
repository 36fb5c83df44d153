/*
 * Measures ICMP echo round-trip time over raw IPv4 sockets. Echo first checks that a raw socket
 * can be bound, then makes sure the one shared receiver thread is running and waits for it to
 * signal readiness. It then builds a checksummed echo packet with a fresh id, records it in a
 * synchronized table keyed by that id, and sends it. The receiver reads every incoming ICMP
 * datagram. For an echo reply whose id is in the table, it stamps the receive time and sets that
 * entry's event, which wakes Echo to compute the elapsed milliseconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Threading;


namespace Dalnovik.Net.Icmp
{
	/// <summary>
	/// Sends ICMP echo requests over raw sockets.
	/// </summary>
	public class Icmp
    {
        const int ICMP_ECHO_REPLY = 0;
        const int ICMP_DEST_UNREACH = 3;
        const int ICMP_ECHO_REQUEST = 8;
        const int ICMP_TTL_EXPIRE = 11;
        const int PACKET_SIZE = 32;
        const int MAX_TTL = 256;
        /// <summary>
        /// Next echo id; read and advanced only through GetNextId under the class lock.
        /// </summary>
        static ushort lastId;
        /// <summary>
        /// Maps each outstanding echo id (a boxed ushort) to its SentICMPMessage. Echo threads add
        /// and remove entries while the receiver thread reads them.
        /// </summary>
        static Hashtable sentICMPMessages;
        static Thread recieverThread;
        static ManualResetEvent recieverThreadLock;

        static Icmp()
        {
            // Synchronized because callers of Echo and the receiver thread touch the table at the
            // same time; the capacity of 500 is only an initial size.
            sentICMPMessages = Hashtable.Synchronized(new Hashtable(500));
            recieverThread = null;

            Random r = new Random(Environment.TickCount);
            // Ids start at a random point seeded from the tick count rather than at zero.
            lastId = (ushort)r.Next(0, UInt16.MaxValue);
            
            r = null;

            recieverThread = null;
            // Starts unsignalled, so Echo blocks until a receiver thread has actually reached its
            // receive loop.
            recieverThreadLock = new ManualResetEvent(false);
        }
        private static void VerifyRecieverThread()
        {
            lock (typeof(Icmp))
            {
                // Also restarts a receiver that has exited. For example, the 10-second receive
                // timeout ends its loop, and the next Echo then starts a new thread.
                if (recieverThread == null || recieverThread.IsAlive == false)
                {
                    recieverThread = new Thread(new ThreadStart(recieveIncomingIcmpMessages));
                    recieverThread.Name = "Icmp Reciever Thread";
                    recieverThread.Start();
                }
            }
        }
        /// <summary>
        /// Opens and binds a throwaway raw ICMP socket, so that a process not allowed to use raw
        /// sockets gets the SocketException before any thread is started.
        /// </summary>
        private static void VerifyUseOfRawSockets()
        {
            Socket s = null;
            IPEndPoint endpoint = null;
            EndPoint binder = null;

            try
            {
                s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, ProtocolType.Icmp);
                endpoint = new IPEndPoint(IPAddress.Any, 0);
                binder = endpoint;
                s.Bind(binder);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (s != null)
                    s.Close();
                s = null;
                endpoint = null;
                binder = null;
            }
        }

        static ushort GetNextId()
        {
            ushort id;
            lock(typeof(Icmp))
            {
                // The counter is read and advanced inside the lock so two concurrent callers don't
                // read the same value; the result is reduced modulo 65535.
                id = (ushort)(Icmp.lastId++ % UInt16.MaxValue);
            }

            return id;
        }

		/// <summary>
		/// Sends an ICMP request to the specified host with the specified time to live
		/// </summary>
		/// <param name="targetIP">IP address of target</param>
		/// <param name="ttl">TimeToLive</param>
		/// <param name="timeOut">Max time to wait for response</param>
		/// <returns>Ping time in miliseconds</returns>
		public static int Echo(IPAddress targetIP, int ttl, int timeOut)
		{

            VerifyUseOfRawSockets();
            VerifyRecieverThread();
            // Waits up to timeOut for the receiver to signal that it is about to listen, so an
            // early reply is not lost.
            if (!Icmp.recieverThreadLock.WaitOne(timeOut, false))
                throw new SocketException(10060);

            int elapsedTime = 0;
			
			Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, ProtocolType.Icmp);
            ushort id = 0;
			try
			{
                
				IPEndPoint endPoint = new IPEndPoint(targetIP, 0);
                id = GetNextId();
                SentICMPMessage theAssociatedMessage = new SentICMPMessage();
                // Sequence number is always 0; replies are matched on id alone.
                byte[] sendPacket = CreateIcmpMessagePacket(id, 0, PACKET_SIZE);
				s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, ttl); //time-to-live = ttl
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeOut);  //send timeout in miliseconds

				//send all data		
				int packetSent = 0; //bytes actually sent


                IPEndPoint senderEndpoint = new IPEndPoint(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0], 0);
			    
				// The entry is added before SendTo so a reply that arrives at once can already be
				// matched. Add throws if the id is still registered by another call.
				sentICMPMessages.Add(id, theAssociatedMessage);
                theAssociatedMessage.waitHandle = new ManualResetEvent(false);
                theAssociatedMessage.sentTime = DateTime.Now;
                packetSent = s.SendTo(sendPacket, sendPacket.Length, SocketFlags.None, endPoint);

				if (packetSent == -1)
					throw new SocketException();

                // Returns when the receiver sets the event or after timeOut, whichever comes
                // first; the receive time, not the return value, decides the outcome.
                theAssociatedMessage.waitHandle.WaitOne(timeOut, false);
                // recieveTime stays default(DateTime), whose year is 1, unless the receiver stored
                // a reply time.
                if (theAssociatedMessage.recieveTime.Year != 1)
                {
                    elapsedTime = (int)(theAssociatedMessage.recieveTime - theAssociatedMessage.sentTime).TotalMilliseconds;
                }
                else
                {
                    throw new SocketException(10060);
                }

            }
			catch (SocketException  se)
			{                
                throw se;
            }
            catch (Exception ex)
            {
                throw ex;
            }
			finally
			{
				s.Close();
                s = null;
                // Runs on every path. Removing an id that was never added leaves the Hashtable
                // unchanged.
                sentICMPMessages.Remove(id);
			}
			return elapsedTime;
		}

        static byte[] CreateIcmpMessagePacket(ushort icmpMessageId, ushort icmpMessageSequenceNumber, int numberOfDataBytes)
        {
            // An 8-byte ICMP header followed by the data; with PACKET_SIZE 32 the packet is 40
            // bytes.
            byte[] packet = new Byte[numberOfDataBytes + 8];

            //the type
            packet[0] = ICMP_ECHO_REQUEST; //Echo request
            packet[1] = 0; //This must be set to Zero [CODE - IP-ICMP Parameters. RFC 3232, Assigned Numbers]
            
            // Clear the checksum bytes
            Array.Copy(System.BitConverter.GetBytes((UInt16)0), 0, packet, 2, 2);


            //write the id
            Array.Copy(BitConverter.GetBytes(icmpMessageId), 0, packet, 4, 2);


            //write sequence number
            Array.Copy(BitConverter.GetBytes(icmpMessageSequenceNumber), 0, packet, 6, 2);

            //write some data (in our case 32 'junk' bytes)
            for (int i = 0; i < numberOfDataBytes; i++)
            {
                packet[i + 8] = (byte)'*';
            }

            Int32 checksum = 0;
            // Sums the packet as 16-bit words, so the length must be even; an odd
            // numberOfDataBytes would make ToUInt16 read past the end. With 40 bytes this adds 20
            // words.
            for (Int32 pointer = 0; pointer < packet.Length; pointer += 2)
            {
                checksum += Convert.ToInt32(BitConverter.ToUInt16(packet, pointer));
            }

            // Folds carries back into the low 16 bits, as in the Internet checksum: 0x12345
            // becomes 0x1 + 0x2345 = 0x2346. The second fold absorbs a carry produced by the
            // first.
            checksum = (checksum >> 16) + (checksum & 0xffff);
            checksum += (checksum >> 16);

            // Put it into the checksum field.
            Array.Copy(BitConverter.GetBytes((UInt16)~checksum), 0, packet, 2, 2);
            return packet;
        }
        static void recieveIncomingIcmpMessages()
        {
            Socket s = null;
            try
            {
                // A single socket receives for all pending Echo calls; each Echo sends on its own
                // socket.
                s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, ProtocolType.Icmp);

                IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
                IPEndPoint IPEndp = new IPEndPoint(IPHost.AddressList[0], 0);

                int receivedPacketNumberOfBytes = 0;
                // Holds the IP header plus the ICMP message of each datagram.
                byte[] receivedPacket = new byte[MAX_TTL];
                IPEndPoint senderEndpoint = new IPEndPoint(IPAddress.Any, 0);
                EndPoint senderEndpointReference = senderEndpoint;

                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);
                s.Bind(IPEndp);
                while (true)
                {
                    try
                    {
                        // Signalled on every pass just before blocking in ReceiveFrom, which is
                        // what the wait in Echo depends on.
                        Icmp.recieverThreadLock.Set();
                        receivedPacketNumberOfBytes = s.ReceiveFrom(receivedPacket, receivedPacket.Length, SocketFlags.None, ref senderEndpointReference);
                        if (receivedPacketNumberOfBytes == -1)
                            throw new SocketException();
                        DateTime recieveTime = DateTime.Now;
                        // Byte 20 is the ICMP type, assuming a 20-byte IP header with no options
                        // in front of it.
                        switch (receivedPacket[20])
                        {
                            //CODE: IP-ICMP Parameters. RFC 3232
                            case ICMP_ECHO_REPLY:
                                // The id sits 4 bytes into the ICMP header, so at offset 24. It is
                                // read with BitConverter, the same byte order used to write it, so
                                // it matches the sent id.
                                ushort icmpMessageId = BitConverter.ToUInt16(receivedPacket, 24);
                                // 60 bytes is 20 IP header + 8 ICMP header + 32 data, so only
                                // replies to PACKET_SIZE packets are accepted. The key must stay a
                                // ushort, because a boxed int would not equal the stored ushort
                                // keys.
                                if (sentICMPMessages.Contains(icmpMessageId) && receivedPacketNumberOfBytes == 60)
                                {
                                    SentICMPMessage message = (SentICMPMessage)sentICMPMessages[icmpMessageId];
                                    message.recieveTime = recieveTime;
                                    message.waitHandle.Set();
                                }
                                else
                                {
                                    Console.WriteLine("Mismatach between sent message and recieved message: \n" +
                                        " Type: {0} \nSender IP: {1}\nRecieved ID {2}\nPackage Size: {3}", receivedPacket[20], "N/A",
                                        icmpMessageId, receivedPacketNumberOfBytes - 20);
                                }
                                break;
                            case ICMP_TTL_EXPIRE:
                                Console.WriteLine("The TTL has expired.");
                                break;
                            case ICMP_DEST_UNREACH:
                                Console.WriteLine("The the host could not be reached.");
                                break;
                        }
                    }
                    catch (SocketException)
                    {
                        // Any socket error, including the receive timeout, ends the loop;
                        // VerifyRecieverThread starts a new thread on the next Echo.
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (SocketException  se)
            {
                Console.WriteLine(se.Message);
                Console.WriteLine(se.ErrorCode);
            }
            finally
            {
                s.Close();
                s = null;
                // Unsignals readiness so later Echo calls wait for the replacement thread instead
                // of passing straight through.
                Icmp.recieverThreadLock.Reset();
            }
        }

        /// <summary>
        /// Shared between one Echo call and the receiver: Echo sets sentTime and waitHandle, and
        /// the receiver sets recieveTime and then the handle.
        /// </summary>
        internal class SentICMPMessage
        {
            internal DateTime sentTime;
            internal DateTime recieveTime;
            internal ManualResetEvent waitHandle;
        }
        /// <summary>
        /// ushort-keyed typed view over DictionaryBase. The indexer casts stored values back to
        /// SentICMPMessage.
        /// </summary>
        class SentICMPMessageCollection : DictionaryBase
        {
            public SentICMPMessage this[ushort key]
            {
                get
                {
                    return (SentICMPMessage)this.Dictionary[key];
                }

                set
                {
                    this.Dictionary[key] = value;
                }
            }

            public System.Collections.ICollection Keys
            {
                get
                {
                    return (Dictionary.Keys);
                }
            }

            public System.Collections.ICollection Values
            {
                get
                {
                    return (Dictionary.Values);
                }
            }

            public void Add(ushort key, SentICMPMessage value)
            {
                Dictionary.Add(key, value);
            }

            public bool Contains(ushort key)
            {
                return Dictionary.Contains(key);
            }

            public void Remove(ushort key)
            {
                Dictionary.Remove(key);
            }
        }
    }
}
