using System;
using System.Text.RegularExpressions;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of the SAM account name of a computer, which ends in '$', for example "PC1$".
    /// </summary>
    public class ComputerNameSam
    {
        /// <summary>
        /// A character a SAM account name can hold (never a backslash).
        /// </summary>
        internal const string SamCharacter = @"[^""/\\\[\]:;|=,+*?<>@]";

        private static readonly Regex FormatExpression = new Regex("^" + SamCharacter + @"+\$$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Initializes a new instance of the <see cref="ComputerNameSam"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="ArgumentException">The value is not a computer SAM account name.</exception>
        public ComputerNameSam(string value)
        {
            if (!IsValidFormat(value))
            {
                throw new ArgumentException("'" + value + "' is not a computer SAM account name", "value");
            }
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the value is the SAM account name of a computer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a computer SAM account name; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            return !String.IsNullOrEmpty(value) && FormatExpression.IsMatch(value);
        }

        /// <summary>
        /// Returns the value of this name.
        /// </summary>
        /// <returns>The value of this name.</returns>
        public override string ToString()
        {
            return Value;
        }
    }
}
