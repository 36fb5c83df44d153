/*
 * Discards every message: Write does nothing and WriteError only forwards to Write.
 */
namespace Dalnovik.Diagnostics
{
    public class DebugTraceWriter : TraceWriterBase
    {
        public override void Write(string message)
        {
        }

        public override void WriteError(string message)
        {
            Write(message);
        }

    }
}
