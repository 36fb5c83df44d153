/*
 * Serializable exception type offering the usual message, inner-exception and deserialization
 * constructors; it adds no fields or behavior beyond Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.Identity
{
    [Serializable]
    public class GroupMissingException : Exception
    {
        public GroupMissingException()
        {
        }

        public GroupMissingException(string message) : base(message)
        {
        }

        public GroupMissingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected GroupMissingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
