/*
 * Turns a count of finished steps into a fraction of a fixed total and reports it, with a message,
 * through the callback given at construction.
 */
using System;

namespace Dalnovik.DatabaseInstaller
{
    internal class ProgressManager
    {
        private readonly ProgressChanged progressChanged;

        private readonly int total;

        private double currentProgress;

        public ProgressManager(ProgressChanged progressChanged, int total)
        {
            if(progressChanged == null)
            {
                throw new ArgumentNullException("progressChanged");
            }

            this.progressChanged = progressChanged;
            this.total = total;
            this.currentProgress = 0;
        }

        public void IncrementProgress(string message)
        {
            // Example: with a total of 4, the second call reports 0.5. Because the counter is a
            // double, the division does not truncate to 0.
            this.currentProgress++;
            this.progressChanged(message, this.currentProgress / this.total);
        }
    }
}
