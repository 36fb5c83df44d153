using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Starts the setup assistant's event logging.
    /// </summary>
    public static class SetupLogger
    {
        /// <summary>
        /// Event log entries are written under <paramref name="eventLogSource"/> from then on.
        /// </summary>
        public static void InitializeLogging(string eventLogSource)
        {
            Logger.InitializeLogging(eventLogSource);
        }
    }
}
