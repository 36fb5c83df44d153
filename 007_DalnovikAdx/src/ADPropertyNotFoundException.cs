/*
 * Defines a sealed exception type that carries a message and an optional inner exception, and can
 * be rebuilt through serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.Adx
{
    [Serializable]
    public sealed class ADPropertyNotFoundException : Exception
    {
        public ADPropertyNotFoundException()
        {
        }

        public ADPropertyNotFoundException(string message)
            : base(message)
        {
        }

        public ADPropertyNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Because the class is sealed, this serialization constructor can be private;
        /// serialization still reaches it.
        /// </summary>
        private ADPropertyNotFoundException(SerializationInfo serInfo, StreamingContext context)
            : base(serInfo, context)
        {
        }
    }
}
