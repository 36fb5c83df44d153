/*
 * Two bit flags that combine: a server both preferred and routing-only has the value 0x03.
 */
namespace Dalnovik.Ifp
{
    using System;

    [Flags]
    public enum IfpFlags
    {
        PreferredServer = 0x01,

        RoutingOnlyServer = 0x02,
    }
}
