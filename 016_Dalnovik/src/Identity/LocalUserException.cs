namespace Dalnovik.Identity
{
    using System;

    /// <summary>
    /// Serializable and follows the standard exception constructor set. It adds no state, so the
    /// base class handles serialization.
    /// </summary>
    [Serializable]
    public class LocalUserException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LocalUserException"/> class.
        /// </summary>
        public LocalUserException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalUserException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public LocalUserException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalUserException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public LocalUserException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalUserException"/> class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected LocalUserException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
