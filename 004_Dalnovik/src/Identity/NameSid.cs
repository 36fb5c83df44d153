using System;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of a security identifier in string form, for example "S-1-5-21-1004336348-1177238915-682003330-512".
    /// </summary>
    public class NameSid
    {
        private static readonly Regex FormatExpression = new Regex(@"^S-1(?:-\d+)+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Initializes a new instance of the <see cref="NameSid"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="ArgumentException">The value is not a SID.</exception>
        public NameSid(string value)
        {
            if (!IsValidFormat(value))
            {
                throw new ArgumentException("'" + value + "' is not a security identifier", "value");
            }
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the value is a SID in string form.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a SID; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            return !String.IsNullOrEmpty(value) && FormatExpression.IsMatch(value);
        }

        /// <summary>
        /// Looks up the SID of an account.
        /// </summary>
        /// <param name="samName">The account.</param>
        /// <returns>The SID of the account.</returns>
        public static NameSid FromSamName(NameSamCompatible samName)
        {
            var sid = (SecurityIdentifier)new NTAccount(samName.Value).Translate(typeof(SecurityIdentifier));
            return new NameSid(sid.Value);
        }

        /// <summary>
        /// Looks up the account of this SID.
        /// </summary>
        /// <returns>The sam-compatible name of the account.</returns>
        public NameSamCompatible ToSamName()
        {
            var account = (NTAccount)new SecurityIdentifier(Value).Translate(typeof(NTAccount));
            return new NameSamCompatible(account.Value);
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
