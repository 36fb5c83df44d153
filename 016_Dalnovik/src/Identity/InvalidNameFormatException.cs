namespace Dalnovik.Identity
{
    using System;

    /// <summary>
    /// Thrown when a name cannot be read or resolved. ComputerIdentity.Exists catches only this
    /// type, so code that throws it turns a failure into a false result.
    /// </summary>
    [Serializable]
    public class InvalidNameFormatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidNameFormatException"/> class.
        /// </summary>
        public InvalidNameFormatException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidNameFormatException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvalidNameFormatException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidNameFormatException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public InvalidNameFormatException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidNameFormatException"/> class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected InvalidNameFormatException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
