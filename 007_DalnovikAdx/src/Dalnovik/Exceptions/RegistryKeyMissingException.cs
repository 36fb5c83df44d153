/*
 * Exception for a missing registry key, with a fixed default message when none is given.
 */
using System;

namespace Dalnovik.Exceptions
{
    public class RegistryKeyMissingException : Exception
    {
        public RegistryKeyMissingException()
            : base("Registry key missing")
        { }

        public RegistryKeyMissingException(string message)
            : base(message)
        { }

        /// <summary>
        /// The message is a format string filled from the parameters by string.Format.
        /// </summary>
        public RegistryKeyMissingException(string message, params string[] parameters)
            :base(string.Format(message, parameters))
        { }
    }
}
