using System;

namespace Dalnovik.Exceptions
{
    /// <summary>
    /// This exception is to be used when the registry key does not exist and it was expected to exist
    /// </summary>
    public class RegistryKeyMissingException : Exception
    {
        public RegistryKeyMissingException() : base("Registry key missing") { }
        public RegistryKeyMissingException(string message) : base(message) { }
        /// <summary>
        /// Message is a format string; a placeholder without a matching parameter throws
        /// FormatException during construction.
        /// </summary>
        public RegistryKeyMissingException(string message, params string[] parameters)
            : base(string.Format(message, parameters)) { }
    }
}
