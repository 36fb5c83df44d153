using System;
using System.Text.RegularExpressions;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of a distinguished name, for example "CN=PC1,OU=Computers,DC=example,DC=local".
    /// </summary>
    public class NameDistinguished
    {
        /// <summary>
        /// One or more "type=value" parts joined by commas. A comma inside a value must be escaped
        /// with a backslash ("CN=Smith\, John,DC=example").
        /// </summary>
        private static readonly Regex FormatExpression = new Regex(
            @"^\s*[A-Za-z0-9][A-Za-z0-9.-]*\s*=(?:[^,\\]|\\.)+(?:,\s*[A-Za-z0-9][A-Za-z0-9.-]*\s*=(?:[^,\\]|\\.)+)*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Initializes a new instance of the <see cref="NameDistinguished"/> class.
        /// </summary>
        /// <param name="value">The distinguished name.</param>
        /// <exception cref="ArgumentException">The value is not a distinguished name.</exception>
        public NameDistinguished(string value)
        {
            IsValidFormat(value, true);
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the value is a distinguished name. An LDAP path is not.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a distinguished name; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            return IsValidFormat(value, false);
        }

        private static bool IsValidFormat(string value, bool throwOnMismatch)
        {
            var returnValue = !String.IsNullOrEmpty(value) && FormatExpression.IsMatch(value);
            if (!returnValue && throwOnMismatch)
            {
                throw new ArgumentException("'" + value + "' is not a distinguished name", "value");
            }
            return returnValue;
        }

        /// <summary>
        /// Builds the LDAP path of this name: "LDAP://dc/DN", or "LDAP://DN" without a server. A '/'
        /// in the name is escaped as "\/", as LDAP paths require.
        /// </summary>
        /// <param name="dc">The server (domain controller or domain) to name in the path; null or empty for none.</param>
        /// <returns>The LDAP path.</returns>
        public NameLdapPath ToLdapPath(string dc = null)
        {
            var server = String.IsNullOrEmpty(dc) ? String.Empty : dc + "/";
            return new NameLdapPath(NameLdapPath.Prefix + server + Value.Replace("/", @"\/"));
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
