/*
 * Defines a sealed, serializable exception type for command failures that holds only a message and
 * an optional inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.Adx
{
    [Serializable]
    public sealed class ComputerCommandException : Exception
    {

        public ComputerCommandException()
        {
        }

        public ComputerCommandException(string message)
            : base(message)
        {
        }

        public ComputerCommandException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// The serialization constructor is private because the class is sealed, and serialization
        /// can still reach it.
        /// </summary>
        private ComputerCommandException(SerializationInfo serInfo, StreamingContext context)
            : base(serInfo, context)
        {
        }

    }
}
