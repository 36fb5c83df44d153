namespace Dalnovik.Identity
{
    using System;

    /// <summary>
    /// Serializable and follows the standard four-constructor exception pattern. It adds no fields,
    /// so the protected constructor only passes through to the base.
    /// </summary>
    [Serializable]
    public class UserMissingException : Exception 
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserMissingException"/> class.
        /// </summary>
        public UserMissingException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserMissingException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public UserMissingException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserMissingException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public UserMissingException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserMissingException"/> class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected UserMissingException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
