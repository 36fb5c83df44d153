/*
 * Session states numbered by declaration order, Active 0 through Init 9.
 */
namespace Dalnovik.TerminalServices
{
    public enum ConnectionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }
}
