using System;

namespace Dalnovik.Security
{

    /// <summary>
    ///  Represents attributes that can be given to privileges.
    /// </summary>
    [Flags]
    public enum PrivilegeState : uint
    {
        /// <summary>
        /// The privilege is disabled.
        /// </summary>
        Disabled = 0,
        
        /// <summary>
        /// The privilege is enabled by default.
        /// </summary>
        EnabledByDefault = 1,
        
        /// <summary>
        /// The privilege is enabled.
        /// </summary>
        Enabled = 2,
        
        /// <summary>
        /// The privilege is to be removed from the token.
        /// This attribute is invalid when used with any of the attributes above, because adjusting 
        /// TOKEN_ADJUST_PRIVILEGES access to a token only allows disabling or enabling privileges, 
        /// but not removing them.
        /// </summary>
        Removed = 4,

        /// <summary>
        /// The privilege was used to gain access to an object or service. 
        /// This flag is used to identify the relevant privileges in an access 
        /// token's audit messages.
        /// </summary>
        UsedForAccess = 0x80000000
    }

    /// <summary>
    /// Represents a privilege with its identifier and its state
    /// </summary>
    public struct PrivilegeInformation
    {
        /// <summary>
        /// Luid identifies the privilege on the local machine; Name is its readable form.
        /// </summary>
        public Luid Luid;
        public String Name;
        /// <summary>
        /// A combination of PrivilegeState flags. Disabled is zero, so it tests as clear rather
        /// than being a bit of its own.
        /// </summary>
        public PrivilegeState State;
    }
}
