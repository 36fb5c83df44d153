using System;
using System.Runtime.Serialization;

namespace Dalnovik.GPUpdate.Command
{
    /// <summary>
    /// The exception that is thrown when no DHCP server could be found.
    /// </summary>
    [Serializable]
    public sealed class NoServersFoundDhcpException : Exception
    {
        /// <summary>
        /// Creates a new instance of the <see cref="NoServersFoundDhcpException"/> class.
        /// </summary>
        public NoServersFoundDhcpException() : base("No DHCP server found")
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="NoServersFoundDhcpException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public NoServersFoundDhcpException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="NoServersFoundDhcpException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The inner exception.</param>
        public NoServersFoundDhcpException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Needed so a [Serializable] exception can be deserialized, for example when it crosses an
        /// app domain boundary. The class is sealed, so no derived type needs this constructor
        /// protected.
        /// </summary>
        private NoServersFoundDhcpException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
