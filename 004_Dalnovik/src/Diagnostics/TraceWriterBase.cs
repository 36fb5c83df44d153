/*
 * Base for trace sinks: each writer supplies ordinary and error message output.
 */
namespace Dalnovik.Diagnostics
{
    public abstract class TraceWriterBase
    {
        public abstract void Write(string message);
        public abstract void WriteError(string message);
    }
}
