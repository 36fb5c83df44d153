/*
 * Writes information, warning and error entries to the Windows event log under the given source
 * and event id, tracing each call's entry and exit. On failure the exception is passed to
 * Tracer.LogExit and whatever it returns is thrown, so the failed exit is traced before the caller
 * sees the error.
 */
using System;
using System.Diagnostics;

namespace Dalnovik.Diagnostics
{
    public class WindowsEventLog : IEventLog
    {
        #region IEventLog

        public void WriteInformation(string source, string message, int id)
        {
            Tracer.LogEntrance(message, id);
            try
            {
                // The static EventLog.WriteEntry writes to the log that the source is registered
                // under.
                EventLog.WriteEntry(source, message, EventLogEntryType.Information, id);
            }
            catch(Exception ex)
            {
                throw Tracer.LogExit(ex);
            }
            Tracer.LogExit();
        }

        public void WriteWarning(string source, string message, int id)
        {
            Tracer.LogEntrance(message, id);
            try
            {
                EventLog.WriteEntry(source, message, EventLogEntryType.Warning, id);
            }
            catch (Exception ex)
            {
                throw Tracer.LogExit(ex);
            }
            Tracer.LogExit();
        }

        public void WriteError(string source, string message, int id)
        {
            Tracer.LogEntrance(message, id);
            try
            {
                EventLog.WriteEntry(source, message, EventLogEntryType.Error, id);
            }
            catch (Exception ex)
            {
                throw Tracer.LogExit(ex);
            }
            Tracer.LogExit();
        }
        
        #endregion
    }
}
