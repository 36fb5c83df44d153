using System;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Represents group policy object flags
    /// </summary>
    [Flags]
    public enum GpoFlags
    {
        /// <summary>
        /// Flag to indicate to create a machine policy object
        /// </summary>
        Machine = 1, 
        /// <summary>
        /// Flag that does not allow reapply.
        /// </summary>
        Background = 0x10,
        /// <summary>
        /// Flag to indicate the client that there is a slow link to domain controller
        /// </summary>
        SlowLink = 0x20,
        /// <summary>
        /// Flag to indicate to turn on verbose debugging
        /// </summary>
        VerboseLogging = 0x40,
        /// <summary>
        /// No change has happened in the group policy object's extension
        /// </summary>
        NoChanges = 0x80,
        /// <summary>
        /// Flag to indicate the link status of a group policy object changed
        /// </summary>
        LinkTransition = 0x100,
        /// <summary>
        /// Flag to indicate if the RSOP log has to be logged.
        /// </summary>
        LogRsopTransition = 0x200,
        /// <summary>
        /// Setting this revalidates the policy
        /// </summary>
        ForcedRefresh = 0x400,
        /// <summary>
        /// Flag to indicate that computer is in safe mode. [not present in gpo.cpp/gpo.h]
        /// </summary>
        SafeModeBoot = 0x800,
        /// <summary>
        /// Flag to indicate to call the asynchronous extensions synchronously. 
        /// </summary>
        AsyncForeground = 0x1000,
        /// <summary>
        /// Flag to indicate the system to calculation the resultant set of policy [not present gpo.cpp/gpo.h]
        /// </summary>
        Report = 0x2000
    }
}
