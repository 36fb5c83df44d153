/*
 * Measures wall-clock time between SetStartTime and SetEndTime and reports it through Tracer.Log.
 * Both timestamps are instance fields, so the two calls must come in that order on the same
 * instance.
 */
using System;
using System.Globalization;

namespace Dalnovik.Diagnostics
{
    public class Profiler
    {
        private TimeSpan endTime;
        private TimeSpan startTime;

        public void SetStartTime()
        {
            startTime = new TimeSpan(System.DateTime.Now.Ticks);
        }

        public void SetEndTime(string name)
        {
            endTime = new TimeSpan(System.DateTime.Now.Ticks);
            ReportExecutionTime(name);
        }

        public void ReportExecutionTime(string functionName)
        {
            // Difference of the two tick counts. For example, 90,500 ms apart prints as 0 h: 1
            // min, 30 sec, 500 msec. Days are not printed.
            long ticks = endTime.Ticks - startTime.Ticks;
            TimeSpan executionTime = new TimeSpan(ticks);
            String s = string.Format(CultureInfo.InvariantCulture, "Function: {0} Execution time: {1} h: {2} min, {3} sec, {4} msec", functionName,
                                     executionTime.Hours,
                                     executionTime.Minutes, executionTime.Seconds, executionTime.Milliseconds);
            Tracer.Log(s);
        }
    }
}
