/*
 * Writes trace messages to the console, in the default colour for ordinary messages and in white,
 * yellow or red for info, warning and error. Every write holds the public static ConsoleLock, so
 * other code taking the same lock cannot interleave its output or colour changes.
 */
using System;

namespace Dalnovik.Diagnostics
{
    public class ConsoleTraceWriter : TraceWriterBase
    {
        public static readonly object ConsoleLock = new object();
        
        public override void Write(string message)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(message);
            }
        }

        public void WriteInfo(string message)
        {
            lock (ConsoleLock)
            {
                // The colour is set, the line written and the colour reset inside one lock, so no
                // other locked writer inherits this colour.
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(message);

                Console.ResetColor();
            }
        }

        public void WriteWarning(string message)
        {
            lock (ConsoleLock)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(message);

                Console.ResetColor();
            }
        }

        public override void WriteError(string message)
        {
            lock (ConsoleLock)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(message);

                Console.ResetColor();
            }
        }

    }
}
