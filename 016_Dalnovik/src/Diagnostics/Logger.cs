using System;
using System.Diagnostics;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Logger class is should be used for static logging.
    /// </summary>
    public static class Logger
    {
        private const string PropertyNameEventLogSource = "DalnovikEventLogSource";

        /// <summary>
        /// Gets a value of name of the current application for Event Log. The application name is used to identify an event log source.
        /// It can be set with InitializeLogging, which stores it as a property of the current application domain.
        /// If it is not set or the value is null or an empty string then the FriendlyName of the app domain is returned.
        /// If the result still wasn't determined, the '-' symbol is returned.
        /// </summary>
        /// <value>A value of name of the current application for Event Log.</value>
        private static String ApplicationEventSource
        {
            get
            {
                String result = String.Empty;

                // The stored value is per AppDomain, so each domain needs its own
                // InitializeLogging call.
                Object value = AppDomain.CurrentDomain.GetData(PropertyNameEventLogSource);
                if (value != null)
                {
                    result = value.ToString();
                }

                // The fallback chain is: configured source, then the AppDomain friendly name, then
                // "-". The result is never empty.
                if (String.IsNullOrEmpty(result))
                {
                    // Get it from framework
                    result = AppDomain.CurrentDomain.FriendlyName;
                }

                if (String.IsNullOrEmpty(result))
                {
                    result = "-";
                }

                return result;
            }
        }

        /// <summary>
        /// Initializes the logging.
        /// </summary>
        /// <param name="eventLogSource">The event log source. Normally we should use describing name of a product.</param>
        public static void InitializeLogging(String eventLogSource)
        {
            // Stores the source name only. The event source itself must be registered separately,
            // or EventLog.WriteEntry may throw.
            AppDomain.CurrentDomain.SetData(PropertyNameEventLogSource, eventLogSource);
        }

        /// <summary>
        /// Log a message to event log.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="type">The type.</param>
        public static void LogToEventLog(String message, EventLogEntryType type)
        {
            // Unlike the exception overloads, failures here, such as a missing source or lack of
            // rights, propagate to the caller.
            EventLog.WriteEntry(ApplicationEventSource, message, type);
        }

        /// <summary>
        /// Log a message to event log.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="type">The type.</param>
        /// <param name="eventId">The event id.</param>
        public static void LogToEventLog(String message, EventLogEntryType type, int eventId)
        {
            EventLog.WriteEntry(ApplicationEventSource, message, type, eventId);
        }

        /// <summary>
        /// Log an exception to event log
        /// </summary>
        /// <param name="exception">The exception.</param>
        public static void LogExceptionToEventLog(Exception exception)
        {
            // Any failure while writing is swallowed, so logging an exception never raises a new
            // one.
            try
            {
                var message = exception.ToString();
                EventLog.WriteEntry(ApplicationEventSource, message, EventLogEntryType.Error);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Log an exception to event log
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <param name="eventId">The event id.</param>
        public static void LogExceptionToEventLog(System.Exception e, int eventId)
        {
            try
            {
                var message = e.ToString();
                EventLog.WriteEntry(ApplicationEventSource, message, EventLogEntryType.Error, eventId);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Logs an exception to event log. 
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="additionalInformation">A extra help text</param>
        public static void LogExceptionToEventLog(Exception exception, String additionalInformation)
        {
            try
            {
                // The extra text comes first, then a blank line, then exception.ToString() with
                // its stack trace.
                var message = additionalInformation + "\n\n" + exception;
                EventLog.WriteEntry(ApplicationEventSource, message, EventLogEntryType.Error);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Logs an exception to event log. 
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="additionalInformation">The additional information.</param>
        /// <param name="errorCode">The error code.</param>
        public static void LogExceptionToEventLog(Exception exception, String additionalInformation, int errorCode)
        {
            try
            {
                var message = additionalInformation + "\n\n" + exception;
                EventLog.WriteEntry(ApplicationEventSource, message, EventLogEntryType.Error, errorCode);
            }
            catch
            {
            }
        }
    }
}
