using System;
using System.Text.RegularExpressions;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of a user principal name, for example "jsmith@example.local".
    /// </summary>
    public class UserNamePrincipal
    {
        private static readonly Regex FormatExpression = new Regex(@"^[^@\\]+@[^@\\]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Initializes a new instance of the <see cref="UserNamePrincipal"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="ArgumentException">The value is not a user principal name.</exception>
        public UserNamePrincipal(string value)
        {
            if (!IsValidFormat(value))
            {
                throw new ArgumentException("'" + value + "' is not a user principal name", "value");
            }
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the value is a user principal name: an account and a suffix, both
        /// non-empty, joined by one '@'.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a user principal name; otherwise, <c>false</c>.</returns>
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
