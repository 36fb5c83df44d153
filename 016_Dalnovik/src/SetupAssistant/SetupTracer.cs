using System;
using System.Diagnostics;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// The setup assistant's front to <see cref="Tracer"/>: it writes to the trace file that
    /// TracerExtensions set up, naming the method that called it.
    /// </summary>
    public static class SetupTracer
    {
        public static void Log(string message)
        {
            Tracer.Log(message);
        }

        public static void Log(string message, params object[] args)
        {
            Tracer.Log(message, args);
        }

        public static void Log(Exception exception)
        {
            Tracer.Log(exception);
        }

        public static void LogEntrance(params object[] parameters)
        {
            Tracer.LogEntranceOf(new StackFrame(1), parameters);
        }

        public static T LogExit<T>(T returnValue)
        {
            return Tracer.LogExitOf(new StackFrame(1), returnValue);
        }

        public static void LogExit(params object[] returnValues)
        {
            Tracer.LogExitOf(new StackFrame(1), returnValues);
        }
    }
}
