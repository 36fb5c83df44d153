using System;

namespace Dalnovik.Net.NamedPipes
{
    /// <summary>
    /// Exception to signal the pipe has been throwing exceptions
    /// </summary>
    public class NamedPipeException : ApplicationException
    {
        /// <summary>
        /// Creates a new exception with the message passed to it.
        /// </summary>
        /// <param name="message">Message for the exception</param>
        public NamedPipeException(string message)
            : base(message)
        { }
    }
}
