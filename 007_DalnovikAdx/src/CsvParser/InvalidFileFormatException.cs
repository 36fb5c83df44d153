using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Dalnovik.Adx.CsvParser
{
    /// <summary>
    /// Exception thrown when the text being parsed is not a valid file 
		/// </summary>
    [Serializable]
    public class InvalidFileFormatException : Exception
    {
        /// <summary>
        /// Only this constructor adds the file location to the message. The other constructors keep
        /// the message unchanged.
        /// </summary>
        public InvalidFileFormatException(string message,
            string filename, int line, int column)
            : base(CreateMessage(message, filename, line, column))
        {
        }

        /// <summary>
        /// Creates a new instance of InvalidFileFormatException
        /// </summary>
        public InvalidFileFormatException()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance of InvalidFileFormatException
        /// </summary>
        /// <param name="message">Exception message</param>
        public InvalidFileFormatException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance of InvalidFileFormatException
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception</param>
        public InvalidFileFormatException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Creates a new instance of InvalidFileFormatException
        /// </summary>
        /// <param name="info">Seriliaztion info</param>
        /// <param name="context">Streaming context</param>
        private InvalidFileFormatException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        static string CreateMessage(string message,
            string filename, int line, int column)
        {
            // Places the location before the text, for example "bad quote", "a.csv", 3, 7 gives
            // "a.csv (3,7) : bad quote". Invariant culture keeps the numbers free of
            // culture-specific formatting.
            return string.Format(CultureInfo.InvariantCulture, "{1} ({2},{3}) : {0}",
                message, filename, line, column);
        }
    }
}
