using System;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Provides information about Group Policy options. Not used officially
    /// </summary>
    [Flags]
    public enum GroupPolicyOption
    {
        /// <summary>
        /// If set to YES this container doesn't inherit from above it
        /// </summary>
        DisableUser = 0x1,
        /// <summary>
        /// If set to YES the Group Policy objects cannot be overridden 
        /// </summary>
        DiableMachine = 0x2
    }
}
