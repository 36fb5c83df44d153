/*
 * Holds the current log level and keeps it in step across sources. A registry-backed instance
 * reads the "Debug" value under HKLM and re-reads it when the registry listener fires. An
 * app-domain-backed instance reads the level stored in AppDomain data and re-reads it when the
 * named-event listener fires. Every set through LogLevel stores the value in AppDomain data and
 * then signals the named auto-reset event, which wakes the app-domain listener.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Dalnovik.IO;

namespace Dalnovik.Diagnostics
{
    public class TracerConfig
    {
        /// <summary>
        /// Static, so every instance in the domain shares one event name.
        /// </summary>
        private readonly static string LogLevelChangedEventName = "Tracer.LogLevelChangedEvent_" + Guid.NewGuid();

        private const string LogLevelParameterName = "Tracer.TracerConfig.LogLevel";

        private readonly string _registryRoot;
        
        private Int32 _logLevel;
        private int _logLevelBeforeVerboseMode;
        private EventWaitHandle _signalLogLevelChangedEvent;

        public TracerConfig(string registryRoot, RegistryKeyChangeListener changeListener)
        {
            InitializeLogLevelChangedEvent();

            _registryRoot = registryRoot;
            InitializeFromRegistry();

            changeListener.RegistryKeyValueChanged += RegistryKeyChanged;

        }

        private void InitializeLogLevelChangedEvent()
        {
            if (_signalLogLevelChangedEvent != null)
                return;

            try
            {
                _signalLogLevelChangedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, LogLevelChangedEventName);
                SaveLogLevelChangedEventNameInAppDomainConfig();
            }
            catch (Exception)
            {
                // Ignore exception occurs when trying to create an event that already exists in the Global namespace
            }
        }

        private static void SaveLogLevelChangedEventNameInAppDomainConfig()
        {
            var logLevelChangedEventName = AppDomain.CurrentDomain.GetData("LogLevelChangedEventName") as string;
            // Only the first name is stored, so an existing entry in the domain is never
            // overwritten.
            if (string.IsNullOrEmpty(logLevelChangedEventName))
            {
                AppDomain.CurrentDomain.SetData("LogLevelChangedEventName", LogLevelChangedEventName);
            }
        }

        public TracerConfig(LogLevelChangedInAppDomainEventListener changeListener)
        {
            InitializeFromAppDomain();

            changeListener.ValueChanged += AppDomainSettingsChanged;
        }

        public TracerConfig()
        {
        }

        public TracerConfig(int logLevel)
        {
            InitializeLogLevelChangedEvent();

            LogLevel = logLevel;
        }

        public Int32 LogLevel
        {
            get { return _logLevel; }
            set
            {
                // The value is stored before the event is set, so a listener woken by the signal
                // reads the new level.
                _logLevel = value;
                AppDomain.CurrentDomain.SetData(LogLevelParameterName, _logLevel);

                if (_signalLogLevelChangedEvent != null)
                {
                    _signalLogLevelChangedEvent.Set();
                }
            }
        }


        private void InitializeFromRegistry()
        {
            // Goes through the setter so a registry change is also published to AppDomain data and
            // signaled; a missing value gives 0.
            LogLevel = RegistrySettings.ReadInt(Hive.LocalMachine, _registryRoot, "Debug", 0, RegistryRedirectionMode.Windows64To64);
        }

        private void InitializeFromAppDomain()
        {
            // Writes the field directly rather than through LogLevel, so re-reading the shared
            // value does not signal the event again and wake the listener in a loop.
            var logLevel = AppDomain.CurrentDomain.GetData(LogLevelParameterName);
            if (logLevel == null)
            {
                _logLevel = 0;
            }
            else
            {
                _logLevel = (int)logLevel;
            }
        }

        private void RegistryKeyChanged(object sender, EventArgs e)
        {
            InitializeFromRegistry();
        }

        private void AppDomainSettingsChanged(object sender, EventArgs e)
        {
            InitializeFromAppDomain();
        }


        [DebuggerStepThrough]
        public bool ShouldLog(LogLevels level)
        {
            // Example: with LogLevel 2, a level whose numeric value is 3 is not logged, while one
            // of 2 or below is.
            return LogLevel >= (int)level;
        }

        public void EnterVerboseMode()
        {
            _logLevelBeforeVerboseMode = LogLevel;

            // Example: 0 becomes 2 while 4 stays 4. Only one previous level is kept, so a second
            // call before ExitVerboseMode saves the raised value.
            if (LogLevel < 2)
            {
                LogLevel = 2;
            }
        }

        public void ExitVerboseMode()
        {
            LogLevel = _logLevelBeforeVerboseMode;
        }
    }
}
