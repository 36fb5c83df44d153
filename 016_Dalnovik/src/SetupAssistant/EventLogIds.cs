namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Event ids of the setup assistant's event log entries.
    /// </summary>
    public static class EventLogIds
    {
        /// <summary>
        /// The user lacks the rights to change an object in Active Directory.
        /// </summary>
        public const int InsufficientADAccessRights = 1001;
    }
}
