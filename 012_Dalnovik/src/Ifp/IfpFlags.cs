using System;

namespace Dalnovik.Ifp
{
    /// <summary>
    /// Represents IFP flags
    /// </summary>
    [Flags]
    public enum IfpFlags
    {
        /// <summary>
        /// Flag bits that may be combined.
        /// </summary>
        PreferredServer = 0x01,
        RoutingOnlyServer = 0x02
    }
}
