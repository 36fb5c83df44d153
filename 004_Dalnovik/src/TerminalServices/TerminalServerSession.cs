/*
 * A session's id, connection state and window station name.
 */
namespace Dalnovik.TerminalServices
{
    public struct TerminalServerSession
    {
        public int SessionId;
        public ConnectionState State;
        public string WindowsStationName;
    }
}
