using System;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary>
    /// Controls how ACE is inherited by child objects from the parent container. 
    /// Only applicable to files and dirs since NTFS honors this flag.
    /// </summary> 
    // http://msdn.microsoft.com/en-us/library/windows/desktop/ms720875%28v=vs.85%29.aspx
    [Flags]
    public enum AceFlags
    {
        /// <summary>
        /// No inheritance.
        /// </summary>
        None = 0,

        /// <summary>
        /// Child objects that are containers, such as directories,
        /// inherit the ACE as an effective ACE.
        /// </summary>
        ContainerInherit = 0x0001,

        /// <summary>
        /// Child objects that are not containers inherit the ACE as an effective ACE.
        /// </summary>
        ObjectInherit = 0x0002,

        /// <summary>
        /// Child objects that are containers inherit the ACE as an inherit-only ACE.
        /// </summary>
        NoPropagate = 0x0004,

        /// <summary>
        /// ACE is an inherit-only ACE which does not exercise access controls
        /// on the object.
        /// </summary>
        InheritOnly = 0x0008,

        /// <summary>
        /// Used to indicate that the ACE was inherited.
        /// </summary> 
        Inherited = 0x0010,

        /// <summary>
        /// Indicates successful access attempts that cause the system to produce audit 
        /// messages.
        /// </summary>
        AuditSuccess = 0x0020,

        /// <summary>
        /// Indicates failed access attempts that cause the system to produce audit 
        /// messages.
        /// </summary>
        AuditFailure = 0x0040
    }
}
