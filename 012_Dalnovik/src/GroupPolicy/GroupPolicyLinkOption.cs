/*
 * Bit flags for a group policy link: disabled, enforced, or both combined.
 */
using System;

namespace Dalnovik.GroupPolicy
{
    [Flags]
    internal enum GroupPolicyLinkOption
    {
        Disable = 0x1,
        Force = 0x2
    }
}
