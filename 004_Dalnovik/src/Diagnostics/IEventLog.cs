namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Represents the Windows Event Log. Provides methods for writing event log entries and managing event logs, 
    /// event log sources, and event log categories.
    /// </summary>
    public interface IEventLog
    {
        /// <summary>
        /// Writes an <see cref="System.Diagnostics.EventLogEntryType.Information"/> event log entry.
        /// </summary>
        /// <param name="source">The source by which to filtering the log messages in the Event Viewer.</param>
        /// <param name="message">The string to write to the event log.</param>
        /// <param name="id">The application-specific event identifier for the event.</param>
        void WriteInformation(string source, string message, int id);
        /// <summary>
        /// Writes an <see cref="System.Diagnostics.EventLogEntryType.Warning"/> event log entry.
        /// </summary>
        /// <param name="source">The source by which to filtering the log messages in the Event Viewer.</param>
        /// <param name="message">The string to write to the event log.</param>
        /// <param name="id">The application-specific event identifier for the event.</param>
        void WriteWarning(string source, string message, int id);
        /// <summary>
        /// Writes an <see cref="System.Diagnostics.EventLogEntryType.Error"/> event log entry.
        /// </summary>
        /// <param name="source">The source by which to filtering the log messages in the Event Viewer.</param>
        /// <param name="message">The string to write to the event log.</param>
        /// <param name="id">The application-specific event identifier for the event.</param>
        void WriteError(string source, string message, int id);
    }
}
