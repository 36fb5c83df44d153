/*
 * Runs one background thread per application domain that waits on the named event whose name
 * TracerConfig stores in AppDomain data under "LogLevelChangedEventName". It raises ValueChanged
 * each time that event is signaled, and handlers raised this way run on the listener thread. Start
 * is counted across all instances in the domain, so only the first call starts a thread, and a
 * domain unload stops and joins it.
 */
using System;
using System.Threading;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// This listener allow to fetch a log level, which was save in an app domain as a property
    /// </summary>
    public class LogLevelChangedInAppDomainEventListener
    {
        /// <summary>
        /// Static, so the count covers every instance in the domain; a second instance's Start
        /// returns without starting its own thread.
        /// </summary>
        private static Int32 numberOfCallsToStart;
        private readonly ManualResetEvent stopListenForLogLevelChangesEvent = new ManualResetEvent(false);

        private readonly Thread appDomainLogLevelChangeListenerThread;

        public LogLevelChangedInAppDomainEventListener()
        {
            // Made a background thread so it does not keep the process alive.
            this.appDomainLogLevelChangeListenerThread = new Thread(ListenToChanges)
                                                             {
                                                                 IsBackground = true
                                                             };
        }

        public void Start()
        {
            if (Interlocked.Increment(ref numberOfCallsToStart) > 1)
            {
                return;
            }
            
            this.appDomainLogLevelChangeListenerThread.Start();

            AppDomain.CurrentDomain.DomainUnload += AppDomainUnload;
        }

        private void AppDomainUnload(object sender, EventArgs args)
        {
            Tracer.Log(LogLevels.Verbose, "Tracer detected app domain unload");

            this.stopListenForLogLevelChangesEvent.Set();
            // Waits at most ten seconds for the loop to see the stop event before the unload
            // continues.
            this.appDomainLogLevelChangeListenerThread.Join(10 * 1000);
            Tracer.Log(LogLevels.Verbose, "LogLevel listener thread has stopped");
        }

        private void ListenToChanges(object state)
        {
            try
            {
                var eventName = AppDomain.CurrentDomain.GetData("LogLevelChangedEventName") as string;
                // Without a stored name there is nothing to listen to and the thread ends at once,
                // so the name must be stored before Start is called.
                if (string.IsNullOrEmpty(eventName))
                {
                    return;
                }

                // OpenExisting throws if no event of that name exists, which ends the thread
                // through the catch below.
                var logLevelChangedEvent = EventWaitHandle.OpenExisting(eventName);

                var eventsToWait = new WaitHandle[] {this.stopListenForLogLevelChangesEvent, logLevelChangedEvent};

                bool keepListening = true;
                while (keepListening)
                {
                    Tracer.Log(LogLevels.Verbose, "Listener thread waiting for events");
                    // WaitAny reports the lowest signaled index, so a stop request wins over a
                    // pending level change. TracerConfig creates the event as auto-reset, so each
                    // wait consumes one signal.
                    var eventSignaled = WaitHandle.WaitAny(eventsToWait);
                    Tracer.Log(LogLevels.Verbose, "Listener got event {0}", eventSignaled);

                    switch (eventSignaled)
                    {
                        case 0: // Stop listen event signaled
                            keepListening = false;
                            break;

                        case 1: // LogLevelChangedEvent signaled
                            InvokeValueChanged();
                            break;
                    }
                }

                Tracer.Log(LogLevels.Verbose, "Listener thread stopping");
            }
            catch (Exception ex)
            {
                var message = string.Format("Unexpected crash while listening for changes in to Log Level.\r\n\r\n{0}\r\n\r\n{1}",
                                            ex.Message, ex.ToString());
            }
        }

        #region ValueChangedEvent

        public event EventHandler ValueChanged;

        public void InvokeValueChanged()
        {
            // Copying to a local keeps the null check and the call on the same delegate even if a
            // subscriber detaches in between.
            var handler = this.ValueChanged;
            if (handler == null)
            {
                return;
            }

            handler(this, EventArgs.Empty);
        }

        #endregion
    }
}
