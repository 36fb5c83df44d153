using System;
using System.Runtime.Serialization;

namespace Dalnovik.Exceptions
{
    /// <summary>
    /// This exception is to be used when the password does not meet the requirements.
    /// </summary>
    [Serializable]
    public class InvalidPasswordException : ApplicationException
    {
        /// <summary>
        /// The parameterless form supplies a fixed default message.
        /// </summary>
        public InvalidPasswordException() : base("Invalid password") { }
        public InvalidPasswordException(string message) : base(message) { }
        public InvalidPasswordException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// The message is a composite format string; a placeholder index beyond the supplied
        /// parameters throws FormatException while the exception is being built.
        /// </summary>
        public InvalidPasswordException(string message, params string[] parameters) : base(string.Format(message, parameters)) { }
        // Constructor needed for serialization 
        // when exception propogates from a remoting server to the client. 
        public InvalidPasswordException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }
    }
}
