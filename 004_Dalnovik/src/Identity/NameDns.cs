using System;
using System.Text.RegularExpressions;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of a DNS name of a computer ("pc1.example.local") or a domain ("example.local").
    /// </summary>
    public class NameDns
    {
        /// <summary>
        /// Dot-separated labels of letters, digits, '-' and '_', each starting and ending with a
        /// letter, digit or '_'.
        /// </summary>
        private static readonly Regex LabelsExpression = new Regex(
            @"^[A-Za-z0-9_](?:[A-Za-z0-9_-]*[A-Za-z0-9_])?(?:\.[A-Za-z0-9_](?:[A-Za-z0-9_-]*[A-Za-z0-9_])?)*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Initializes a new instance of the <see cref="NameDns"/> class with a value already checked.
        /// </summary>
        /// <param name="value">The value.</param>
        protected NameDns(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Creates the DNS name of a computer. A null name gives null and an empty name an empty
        /// value, for a computer object without a dNSHostName.
        /// </summary>
        /// <param name="value">The DNS host name.</param>
        /// <returns>The name, or null.</returns>
        /// <exception cref="ArgumentException">The value is not a computer DNS name.</exception>
        public static NameDns FromComputer(string value)
        {
            if (value == null)
            {
                return null;
            }
            if (value.Length > 0 && !IsValidFormatForComputer(value))
            {
                throw new ArgumentException("'" + value + "' is not a computer DNS name", "value");
            }
            return new NameDns(value);
        }

        /// <summary>
        /// Creates the DNS name of a domain, from its DNS name or its canonical name
        /// ("example.local/", as name translation gives it).
        /// </summary>
        /// <param name="value">The DNS or canonical name of the domain.</param>
        /// <returns>The name.</returns>
        /// <exception cref="ArgumentException">The value is not a domain DNS name.</exception>
        public static NameDns FromDomain(string value)
        {
            return new DomainNameDns(value);
        }

        /// <summary>
        /// Determines whether the value is the DNS name of a computer: a host name and at least one
        /// domain label, so "pc1.example" passes and "pc1" fails.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a computer DNS name; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormatForComputer(string value)
        {
            return HasValidLabels(value) && value.Contains(".");
        }

        internal static bool HasValidLabels(string value)
        {
            return !String.IsNullOrEmpty(value) && LabelsExpression.IsMatch(value);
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
