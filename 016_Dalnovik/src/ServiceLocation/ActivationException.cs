/*
 * Exception with no members beyond Exception's own, offering the standard four constructors. The
 * protected serialization constructor lets this [Serializable] type be rebuilt when it is
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.ServiceLocation
{
    [Serializable]
    public class ActivationException : Exception
    {
        public ActivationException()
        {
        }

        public ActivationException(string message) : base(message)
        {
        }

        public ActivationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ActivationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
