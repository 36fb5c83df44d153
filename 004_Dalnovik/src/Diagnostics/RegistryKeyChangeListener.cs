/*
 * Watches one registry key for value changes on a background thread and raises
 * RegistryKeyValueChanged for each change; TracerConfig subscribes to it to re-read its level.
 * Start is counted statically, so only the first call in the domain starts a thread, and a domain
 * unload signals the stop event and joins the thread. Each pass of the loop re-arms a one-shot
 * asynchronous RegNotifyChangeKeyValue notification and waits on it together with the stop event.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Dalnovik.IO;

namespace Dalnovik.Diagnostics
{
    public class RegistryKeyChangeListener
    {
        /// <summary>
        /// Shared by all instances, so a listener for another key never starts if a different
        /// instance was started first.
        /// </summary>
        private static int _numberOfCallsToStart;

        private readonly RegistryHive _hive;
        private readonly string _keyPath;
        private readonly RegistryRedirectionMode _redirectionMode;

        private readonly ManualResetEvent _stopListenForRegistryChangesEvent;

        private readonly Thread _registryListenerThread;

        public RegistryKeyChangeListener(RegistryHive hive, string keyPath, RegistryRedirectionMode redirectionMode)
        {
            _hive = hive;
            _keyPath = keyPath;
            _redirectionMode = redirectionMode;

            _stopListenForRegistryChangesEvent = new ManualResetEvent(false);

            _registryListenerThread = new Thread(ListenToRegistryChanges)
                                          {
                                              IsBackground = true
                                          };
        }

        public void Start()
        {
            if (Interlocked.Increment(ref _numberOfCallsToStart) > 1)
            {
                return;
            }
            
            _registryListenerThread.Start();

            AppDomain.CurrentDomain.DomainUnload += AppDomainUnload;
        }

        private void AppDomainUnload(object sender, EventArgs args)
        {
            Tracer.Log(LogLevels.Verbose, "Tracer detected app domain unload");

            _stopListenForRegistryChangesEvent.Set();
            _registryListenerThread.Join(10*1000);
            Tracer.Log(LogLevels.Verbose, "Registry listener thread has stopped");
        }

        private void ListenToRegistryChanges(object state)
        {
            try
            {
                var registryWrapper = new RegistryWrapperRedirectionBypass(_redirectionMode);

                // The key is opened through the wrapper with the configured redirection mode, so
                // the watched key is the one in the matching registry view.
                UIntPtr hKey = registryWrapper.GetKeyHandleForNotification(_hive, _keyPath);

                // Manual reset: once signaled the event stays set until reset, so it is reset
                // after each change is handled.
                var registryChangedEvent = new ManualResetEvent(false);
                
                var eventsToWait = new WaitHandle[] {_stopListenForRegistryChangesEvent, registryChangedEvent};

                bool keepListening = true;
                while (keepListening)
                {
                    // An asynchronous registration fires only once, so it is renewed on every
                    // pass. It watches only this key's values (LAST_SET), not its subkeys.
                    int result = NativeMethods.RegNotifyChangeKeyValue(
                        hKey,
                        false, // watchSubtree
                        NativeMethods.REG_NOTIFY_CHANGE.LAST_SET,
                        registryChangedEvent.SafeWaitHandle.DangerousGetHandle(),
                        true); // asynchronous

                    // A non-zero return is a Win32 error code; the loop then ends and the thread
                    // stops without raising the event.
                    if (result != 0)
                        break;

                    Tracer.Log(LogLevels.Verbose, "Registry listener thread waiting for events");
                    var eventSignaled = WaitHandle.WaitAny(eventsToWait);
                    Tracer.Log(LogLevels.Verbose, "Registry listener got event {0}", eventSignaled);

                    switch (eventSignaled)
                    {
                        case 0: // Stop listen event signaled
                            keepListening = false;
                            break;

                        case 1: // registry changed event signaled
                            // Reset before the handlers run and before re-arming; otherwise the
                            // next WaitAny would return index 1 again at once.
                            registryChangedEvent.Reset();
                            InvokeRegistryKeyValueChanged();
                            break;
                    }
                }

                Tracer.Log(LogLevels.Verbose, "Registry listener thread stopping");
            }
            catch(Exception ex)
            {
                var message = string.Format("Unexpected crash while listening for changes in to Log Level.\r\n\r\n{0}\r\n\r\n{1}",
                                            ex.Message, ex.ToString());
                Tracer.Log(LogLevels.Verbose, "{0}", message);
            }
        }

        #region RegistryKeyChangedEvent

        public event EventHandler RegistryKeyValueChanged;

        public void InvokeRegistryKeyValueChanged()
        {
            var handler = RegistryKeyValueChanged;
            if (handler == null)
            {
                return;
            }

            handler(this, EventArgs.Empty);
        }

        #endregion
        
        internal class NativeMethods
        {
            /// <summary>
            /// Flag values of the Win32 notify filter: NAME reports added or deleted subkeys,
            /// ATTRIBUTES reports attribute changes, LAST_SET reports changes to values and
            /// SECURITY reports changes to the security descriptor.
            /// </summary>
            [Flags]
            public enum REG_NOTIFY_CHANGE : uint
            {
                NAME = 0x1,
                ATTRIBUTES = 0x2,
                LAST_SET = 0x4,
                SECURITY = 0x8,
            }

            [System.Runtime.InteropServices.DllImport("Advapi32.dll")]
            public static extern int RegNotifyChangeKeyValue(
                UIntPtr hKey,
                bool watchSubtree,
                REG_NOTIFY_CHANGE notifyFilter,
                IntPtr hEvent,
                bool asynchronous
                );
        }
    }
}
