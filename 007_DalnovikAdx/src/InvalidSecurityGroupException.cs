using System;
using System.Runtime.Serialization;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Provides exception for Invalid Security Group
    /// </summary>
    [Serializable]
    public sealed class InvalidSecurityGroupException : Exception
    {
        /// <summary>
        /// Initializes the instance of the InvalidSecurityGroupException class.
        /// </summary>
        public InvalidSecurityGroupException()
        {
        }

        /// <summary>
        /// Initializes the instance of the InvalidSecurityGroupException class with a specified message.
        /// </summary>
        public InvalidSecurityGroupException( string message )
            : base( message )
        {
        }

        /// <summary>
        /// Initializes the instance of the InvalidSecurityGroupException class with specified message and an inner exception.
        /// </summary>
        public InvalidSecurityGroupException( string message, Exception inner )
            : base( message, inner )
        {
        }

        /// <summary>
        /// The runtime calls this through reflection when a serialized instance is rebuilt, and
        /// deserialization throws without it. It can be private because the class is sealed. No
        /// fields are added, so the base restores all state.
        /// </summary>
        private InvalidSecurityGroupException( SerializationInfo serInfo, StreamingContext context )
            : base( serInfo, context )
        {
        }
    }
}
