using System;
using Dalnovik.Diagnostics;

namespace Dalnovik.Profiling
{
    /// <summary>
    /// Profiler for measuring the execution time of a method.
    /// </summary>
    public class Profiler
    {
        /// <summary>
        /// Sets the start time for the method under test
        /// </summary>
        public void SetStartTime()
        {
            // Local-clock ticks are stored as a TimeSpan, so the elapsed time is a plain tick
            // subtraction.
            startTime = new TimeSpan(DateTime.Now.Ticks);
        }

        /// <summary>
        /// Sets the end time and reports the result to the logger
        /// </summary>
        /// <param name="name">The name of the method that executed</param>
        public void SetEndTime(string name)
        {
            endTime = new TimeSpan(DateTime.Now.Ticks);
            ReportExecutionTime(name);
        }

        /// <summary>
        /// Reports the execution time of a method
        /// </summary>
        /// <param name="functionName">The name of the function being profiled</param>
        public void ReportExecutionTime(string functionName)
        {
            // SetStartTime must run first; otherwise startTime is zero and the result is the whole
            // current tick count.
            long elapsedTime = endTime.Ticks - startTime.Ticks;
            TimeSpan computedExecutionTime = new TimeSpan(elapsedTime);
            // Only the Hours component is shown, so whole days are dropped; 26 hours logs as 2 h.
            string logMessage = String.Format("Function: {0} Execution time: {1} h: {2} min, {3} sec, {4} msec", functionName, computedExecutionTime.Hours, computedExecutionTime.Minutes, computedExecutionTime.Seconds, computedExecutionTime.Milliseconds);
            Tracer.Log(logMessage);
        }

        TimeSpan startTime;
        TimeSpan endTime;
    }
}
