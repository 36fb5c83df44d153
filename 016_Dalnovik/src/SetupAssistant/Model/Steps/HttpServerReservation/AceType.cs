namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary> 
    /// Specifies the type of ACE.
    /// </summary>
    // http://msdn.microsoft.com/en-us/library/windows/desktop/ms440738%28v=vs.85%29.aspx
    public enum AceType
    {
        /// <summary>
        /// Grants read, write, and execute access to the object.
        /// </summary>
        AccessAllowed = 0,

        /// <summary>
        /// Revokes all access rights for a trustee contained in an ACL
        /// and identified by a SID.
        /// </summary>
        AccessDenied,

        /// <summary>
        /// Allows both read and write access to the object or property.
        /// </summary>
        ObjectAccessAllowed,

        /// <summary>
        /// Denies both read and write access to the object or property.
        /// </summary>
        ObjectAccessDenied,

        /// <summary>
        /// Logs both read and write access to the object or property.
        /// </summary>
        Audit,
        /// <summary>
        /// Values count up from AccessAllowed = 0, so Audit is 4, Alarm 5, ObjectAudit 6 and
        /// ObjectAlarm 7; reordering members changes them.
        /// </summary>
        Alarm,
        ObjectAudit,
        ObjectAlarm
    }
}
