/*
 * Bit flags for an access control list; None is zero and each other member is one bit.
 */
using System;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    [Flags]
    public enum AclFlags
    {
        None = 0,
        Protected = 0x1,
        MustInherit = 0x2,
        Inherited = 0x4
    }
}
