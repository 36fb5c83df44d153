/*
 * Turns a ping reply into a short error text. A missing reply gives a generic message, and each
 * IPStatus is mapped to a category text or to its own name.
 */
using System.Net.NetworkInformation;

namespace Dalnovik.Adx
{
    public static class PingReplyExtension
    {
        public static string GetErrorMessage(this PingReply reply)
        {
            // Only used when the reply is null.
            var result = "Error pinging computer.";

            if (reply != null)
                result = GetMessageFromPingReply(reply);

            return result;
        }

        private static string GetMessageFromPingReply(PingReply reply)
        {
            string result = null;

            // Statuses with no case, Success among them, leave the result null, so callers can get
            // null for a reply that is present.
            switch (reply.Status)
            {
                // All three time-limit statuses give the same text.
                case IPStatus.TimedOut:
                case IPStatus.TimeExceeded:
                case IPStatus.TtlExpired:
                    result = "Timed out";
                    break;

                case IPStatus.BadDestination:
                case IPStatus.BadHeader:
                case IPStatus.BadOption:
                case IPStatus.BadRoute:
                case IPStatus.UnrecognizedNextHeader:
                    result = "Bad stuff";
                    break;

                // Every unreachable or scope status falls under one text; for example,
                // DestinationHostUnreachable gives "Destination problem".
                case IPStatus.DestinationNetworkUnreachable:
                case IPStatus.DestinationHostUnreachable:
                case IPStatus.DestinationProtocolUnreachable:
                case IPStatus.DestinationPortUnreachable:
                case IPStatus.DestinationUnreachable:
                case IPStatus.DestinationScopeMismatch:
                    result = "Destination problem";
                    break;

                case IPStatus.HardwareError:
                    result = "Hardware error";
                    break;

                case IPStatus.IcmpError:
                    result = "Icmp error";
                    break;

                // From here on, each remaining status gives its own enum name written as text.
                case IPStatus.NoResources:
                    result = "NoResources";
                    break;

                case IPStatus.PacketTooBig:
                    result = "PacketTooBig";
                    break;

                case IPStatus.ParameterProblem:
                    result = "ParameterProblem";
                    break;

                case IPStatus.SourceQuench:
                    result = "SourceQuench";
                    break;

                case IPStatus.TtlReassemblyTimeExceeded:
                    result = "TtlReassemblyTimeExceeded";
                    break;
                    
                case IPStatus.Unknown:
                    result = "Unknown";
                    break;

            }
            return result;
        }
    }
}
