namespace Dalnovik.Identity
{
    using System;

    /// <summary>
    /// Serializable, with the serialization constructor below, so it can cross AppDomain or
    /// remoting boundaries. There is no added state, so the base handles all fields.
    /// </summary>
    [Serializable]
    public class GroupMissingException : Exception 
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupMissingException"/> class.
        /// </summary>
        public GroupMissingException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupMissingException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public GroupMissingException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupMissingException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public GroupMissingException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupMissingException"/> class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected GroupMissingException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
