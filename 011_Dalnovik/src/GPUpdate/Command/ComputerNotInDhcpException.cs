using System;
using System.Runtime.Serialization;

namespace Dalnovik.GPUpdate.Command
{
    /// <summary>
    /// The exception that is thrown when the computer could not be found in DHCP. The parameterless
    /// form supplies a fixed message.
    /// </summary>
    [Serializable]
    public sealed class ComputerNotInDhcpException : Exception
    {
        /// <summary>Creates a new instance of the <see cref="ComputerNotInDhcpException"/> class.</summary>
        public ComputerNotInDhcpException() : base("Computer not found in DHCP")
        {
        }

        /// <summary>Creates a new instance of the <see cref="ComputerNotInDhcpException"/> class.</summary>
        /// <param name="message">The message.</param>
        public ComputerNotInDhcpException(string message) : base(message)
        {
        }

        /// <summary>Creates a new instance of the <see cref="ComputerNotInDhcpException"/> class.</summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner exception.</param>
        public ComputerNotInDhcpException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Lets the runtime rebuild the exception when it is deserialized. The class is sealed, so
        /// this can stay private.
        /// </summary>
        private ComputerNotInDhcpException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
