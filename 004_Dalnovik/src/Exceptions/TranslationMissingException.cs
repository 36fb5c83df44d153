using System;

namespace Dalnovik.Exceptions
{
    /// <summary>
    /// This exception is to be used when the translation text is not set.
    /// </summary>
    public class TranslationMissingException : Exception
    {
        public TranslationMissingException() : base("Translation missing") { }
        public TranslationMissingException(string message) : base(message) { }
        /// <summary>
        /// Formats message with parameters; unmatched placeholders throw FormatException instead of
        /// creating this exception.
        /// </summary>
        public TranslationMissingException(string message, params string[] parameters)
            : base(string.Format(message, parameters)) { }
    }
}
