using System;
using System.Runtime.Serialization;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Provides exception for PingComputerException
    /// </summary>
    [Serializable]
    public sealed class PingComputerException : Exception
    {
        /// <summary>
        /// Initializes the instance of the PingComputerException class.
        /// </summary>
        public PingComputerException()
        {
        }

        /// <summary>
        /// Initializes the instance of the PingComputerException class with a specified message.
        /// </summary>
        public PingComputerException( string message )
            : base( message )
        {
        }

        /// <summary>
        /// Initializes the instance of the PingComputerException class with specified message and an inner exception.
        /// </summary>
        public PingComputerException( string message, Exception inner )
            : base( message, inner )
        {
        }

        /// <summary>
        /// This constructor lets serialized instances be rebuilt, for example across an AppDomain
        /// boundary. Any field added later must be written in a GetObjectData override and read
        /// back here.
        /// </summary>
        private PingComputerException( SerializationInfo serInfo, StreamingContext context )
            : base( serInfo, context )
        {
        }
    }
}
