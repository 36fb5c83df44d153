using System;
using System.Diagnostics;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Class to log directly in WindowsEventLog
    /// </summary>
    public static class Logger
    {
        private const string PropertyNameEventLogSource = "DalnovikEventLogSource";
        private const string PropertyNameEventLog = "DalnovikEventLog";

        /// <summary>
        /// The source comes from InitializeLogging(string), then the AppDomain friendly name, then
        /// "-", so it is never empty.
        /// </summary>
        private static string ApplicationEventSource
        {
            get
            {
                var source = string.Empty;
                object obj = AppDomain.CurrentDomain.GetData(PropertyNameEventLogSource);
                if (obj != null)
                {
                    source = obj.ToString();
                }

                if (String.IsNullOrEmpty(source))
                {
                    source = AppDomain.CurrentDomain.FriendlyName;
                }

                if(String.IsNullOrEmpty(source))
                {
                    source = "-";

                }

                return source;
            }
        }

        private static IEventLog ApplicationEventLog
        {
            get
            {
                // An IEventLog registered for this AppDomain wins. Otherwise a new WindowsEventLog
                // is created on every access.
                var eventLog = AppDomain.CurrentDomain.GetData(PropertyNameEventLog) as IEventLog;

                return eventLog ?? new WindowsEventLog();
            }
        }

        /// <summary>
        /// Initializes the <see cref="IEventLog"/> and other logging features
        /// </summary>
        public static void InitializeLogging(string eventLogSource)
        {
            // The setting is stored as AppDomain data, so it applies to every thread in this
            // domain. A null or empty value falls back to the friendly name.
            AppDomain.CurrentDomain.SetData(PropertyNameEventLogSource, eventLogSource);
        }

        /// <summary>
        /// Set an instance of <see cref="IEventLog"/> to use as default logger.
        /// </summary>
        public static void InitializeLogging(IEventLog eventLog)
        {
            AppDomain.CurrentDomain.SetData(PropertyNameEventLog, eventLog);
        }

        /// <summary>
        /// Logs directly to the windows event log.
        /// </summary>
        public static void LogToEventLog(string message, EventLogEntryType type)
        {
            LogToEventLog(message, type, 0);
        }
        /// <summary>
        /// Logs directly to the windows event log.
        /// </summary>
        public static void LogToEventLog(string message, EventLogEntryType type, int eventId)
        {
            // Only Error and Warning have their own writers; every other entry type, including the
            // audit types, is written as information.
            switch (type)
            {
                case EventLogEntryType.Error:
                    ApplicationEventLog.WriteError(ApplicationEventSource, message, eventId);
                    break;
                case EventLogEntryType.Warning:
                    ApplicationEventLog.WriteWarning(ApplicationEventSource, message, eventId);
                    break;
                default:
                    ApplicationEventLog.WriteInformation(ApplicationEventSource, message, eventId);
                    break;
            }
            
        }
        /// <summary>
        /// Logs an exception to windows Event-Log
        /// </summary>
        /// <param name="exception">The exception to log</param>
        public static void LogExceptionToEventLog(Exception exception)
        {
            LogExceptionToEventLog(exception, 0);
        }
        /// <summary>
        /// Logs an exception to windows Event-Log
        /// </summary>
        /// <param name="e">The exception to log</param>
        /// <param name="eventId">The event ID to use for the windows event log entry</param>
        public static void LogExceptionToEventLog(Exception e, int eventId)
        {
            // Any failure while writing is swallowed, so logging an exception never throws into
            // the caller.
            try
            {
                // The message is the full Exception.ToString() text, including the stack trace and
                // inner exceptions.
                var eventSource = e.ToString();

                ApplicationEventLog.WriteError(ApplicationEventSource, eventSource, eventId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs an exception to windows eventLog
        /// </summary>
        /// <param name="exception">The exception to log</param>
        /// <param name="additionalInformation">Additional user facing information, like: What kind of object where we working with.</param>
        public static void LogExceptionToEventLog(Exception exception, string additionalInformation)
        {
            LogExceptionToEventLog(exception, additionalInformation, 0);
        }

        /// <summary>
        /// errorCode is written as the event ID of the entry.
        /// </summary>
        public static void LogExceptionToEventLog(Exception exception, string additionalInformation, int errorCode)
        {
            try
            {

                // The additional information comes first, then a blank line, then the full
                // exception text.
                var eventSource = additionalInformation + "\n\n" + exception;

                ApplicationEventLog.WriteError(ApplicationEventSource, eventSource, errorCode);
            }
            catch (Exception)
            {
            }
        }
    }
}
