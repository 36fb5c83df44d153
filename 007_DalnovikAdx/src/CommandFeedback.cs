using System;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Carries the per-computer reports of the computer commands to a host in the same process (the
    /// Adx UI runs the cmdlets in its own runspace and fills its result rows from these reports).
    /// Reports come from the commands' pool threads.
    /// </summary>
    public static class CommandFeedback
    {
        private static event EventHandler<AdxProgressEventArgs> Feedback;

        /// <summary>
        /// Adds a handler that gets every report from now on.
        /// </summary>
        public static void Register(EventHandler<AdxProgressEventArgs> handler)
        {
            Feedback += handler;
        }

        internal static void Report(object sender, AdxProgressEventArgs e)
        {
            var handler = Feedback;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
