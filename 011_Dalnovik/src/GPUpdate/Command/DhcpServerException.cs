using System;
using System.Runtime.Serialization;

namespace Dalnovik.GPUpdate.Command
{
    /// <summary>
    /// The exception that is thrown when a response from the DHCP server could not be recieved.
    /// </summary>
    [Serializable]
    public sealed class DhcpServerException : Exception
    {
        /// <summary>
        /// Creates a new instance of the <see cref="DhcpServerException"/> class.
        /// </summary>
        public DhcpServerException()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DhcpServerException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DhcpServerException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DhcpServerException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The inner exception.</param>
        public DhcpServerException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor used by the runtime formatter. Unlike the other DHCP
        /// exceptions, the parameterless constructor here passes no text, so the message is the
        /// Exception base default.
        /// </summary>
        private DhcpServerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
