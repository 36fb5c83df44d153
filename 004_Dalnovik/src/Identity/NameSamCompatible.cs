using System;
using System.Text.RegularExpressions;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of a sam-compatible name, "DOMAIN\account", for example "EXAMPLE\PC1$" or
    /// "EXAMPLE\jsmith".
    /// </summary>
    public class NameSamCompatible
    {
        private static readonly Regex FormatExpression = new Regex("^" + ComputerNameSam.SamCharacter + @"+\\" + ComputerNameSam.SamCharacter + "+$", RegexOptions.CultureInvariant);

        private string _domainDnsName;
        private string _domainDistinguishedName;

        /// <summary>
        /// Initializes a new instance of the <see cref="NameSamCompatible"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="ArgumentException">The value is not a sam-compatible name.</exception>
        public NameSamCompatible(string value)
        {
            if (!IsValidFormat(value))
            {
                throw new ArgumentException("'" + value + "' is not a sam-compatible name (DOMAIN\\account)", "value");
            }
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Gets the account part, after the backslash ("PC1$" in "EXAMPLE\PC1$").
        /// </summary>
        public string FlatName
        {
            get { return Value.Substring(Value.IndexOf('\\') + 1); }
        }

        /// <summary>
        /// Gets the domain part, before the backslash ("EXAMPLE" in "EXAMPLE\PC1$").
        /// </summary>
        public string DomainFlatName
        {
            get { return Value.Substring(0, Value.IndexOf('\\')); }
        }

        /// <summary>
        /// Gets the DNS name of the domain ("example.local"), translated on first use.
        /// </summary>
        public string DomainDnsName
        {
            get { return _domainDnsName ?? (_domainDnsName = NameDns.FromDomain(TranslateDomain(ExtendedNameFormat.Canonical)).Value); }
        }

        /// <summary>
        /// Gets the distinguished name of the domain ("DC=example,DC=local"), translated on first use.
        /// </summary>
        public string DomainDistinguishedName
        {
            get { return _domainDistinguishedName ?? (_domainDistinguishedName = TranslateDomain(ExtendedNameFormat.FullyQualifiedDistinguishedName)); }
        }

        /// <summary>
        /// Determines whether the value is a sam-compatible name: a domain and an account, both
        /// non-empty and of the characters a SAM account name can hold, joined by one backslash.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a sam-compatible name; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            return !String.IsNullOrEmpty(value) && FormatExpression.IsMatch(value);
        }

        /// <summary>
        /// The sam-compatible name of a domain is its flat name with a trailing backslash.
        /// </summary>
        private string TranslateDomain(ExtendedNameFormat desiredFormat)
        {
            return NameTranslater.Translate(DomainFlatName + "\\", ExtendedNameFormat.SamCompatible, desiredFormat);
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
