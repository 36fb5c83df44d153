namespace Dalnovik.Security
{
    using System;

    /// <summary>
    /// UsedForAccess is the top bit, which is why the enum is backed by uint instead of int.
    /// </summary>
    [Flags]
    public enum PrivilegeState : uint
    {
        /// <summary>
        /// The privilege is disabled.
        /// </summary>
        Disabled = 0x00000000,

        /// <summary>
        /// The privilege is enabled by default
        /// </summary>
        EnabledByDefault = 0x00000001,

        /// <summary>
        /// The privilege is enabled.
        /// </summary>
        Enabled = 0x00000002,

        /// <summary>
        /// The privilege has been removed.
        /// </summary>
        Removed = 0X00000004,

        /// <summary>
        /// The privilege has been used.
        /// </summary>
        UsedForAccess = 0x80000000
    }

    /// <summary>
    /// Field order follows the native LUID layout, but here HighPart comes first and both parts are
    /// signed.
    /// </summary>
    public struct Luid
    {
        public int HighPart;
        public int LowPart;
    }

    public struct PrivilegeInformation
    {
        public Luid Luid;
        public string Name;
        public PrivilegeState State;
    }
}
