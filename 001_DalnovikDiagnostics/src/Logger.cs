/*
 * Writes messages and exceptions to the Windows event log under one source name, which
 * InitializeLogging stores as data of the current AppDomain and ApplicationEventSource reads back
 * on every write. The exception overloads swallow any failure, so logging an error never throws;
 * the plain message overloads let failures reach the caller.
 */
using System;
using System.Diagnostics;

namespace Dalnovik.Diagnostics
{
    public static class Logger
    {
        #region Public methods

        public static void InitializeLogging(string eventLogSource)
        {
            // The name is kept as AppDomain data rather than in a field, so it applies to every
            // later write in this domain; calling this again replaces it.
            AppDomain.CurrentDomain.SetData(PropertyNameEventLogSource, eventLogSource);
        }

        #region EventLog

        public static void LogToEventLog(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(ApplicationEventSource, message, type);
        }

        public static void LogToEventLog(string message, EventLogEntryType type, int eventId)
        {
            EventLog.WriteEntry(ApplicationEventSource, message, type, eventId);
        }

        public static void LogExceptionToEventLog(Exception e)
        {
            try
            {
                string exceptionMessage = e.ToString();
                EventLog.WriteEntry(ApplicationEventSource, exceptionMessage, EventLogEntryType.Error);
            }
            catch
            {
            }
        }

        public static void LogExceptionToEventLog(Exception e, string additionalInformation)
        {
            try
            {
                // The text is the extra information, a blank line, then e.ToString(); a null
                // additionalInformation leaves the text starting with the blank line.
                string exceptionMessage = additionalInformation + "\n\n" + e;
                EventLog.WriteEntry(ApplicationEventSource, exceptionMessage, EventLogEntryType.Error);
            }
            catch
            {
            }
        }

        public static void LogExceptionToEventLog(Exception e, string additionalInformation, int errorCode)
        {
            try
            {
                string exceptionMessage = additionalInformation + "\n\n" + e;
                // errorCode becomes the event ID of the entry.
                EventLog.WriteEntry(ApplicationEventSource, exceptionMessage, EventLogEntryType.Error, errorCode);
            }
            catch
            {
            }
        }

        private const string PropertyNameEventLogSource = "DalnoVikEventLogSource";

        /// <summary>
        /// Falls back step by step: stored source, then the domain's friendly name, then "-". For
        /// example, a stored empty string counts as no value, so the friendly name is used.
        /// </summary>
        private static string ApplicationEventSource
        {
            get
            {
                object eventSource = AppDomain.CurrentDomain.GetData(PropertyNameEventLogSource);
                string s = "";
                if (eventSource != null)
                {
                    s = eventSource.ToString();
                }

                if (String.IsNullOrEmpty(s))
                {
                    s = AppDomain.CurrentDomain.FriendlyName;
                }

                if (String.IsNullOrEmpty(s))
                {
                    s = "-";
                }
                return s;
            }
        }

        #endregion

        #endregion
    }
}
