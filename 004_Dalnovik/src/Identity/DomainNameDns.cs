using System;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of the DNS name of a domain, for example "example.local".
    /// </summary>
    public class DomainNameDns : NameDns
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DomainNameDns"/> class.
        /// </summary>
        /// <param name="value">The DNS name, or the canonical name of the domain with its trailing '/'.</param>
        /// <exception cref="ArgumentException">The value is not a domain DNS name.</exception>
        public DomainNameDns(string value)
            : base(ToDnsName(value))
        {
        }

        /// <summary>
        /// Gets the canonical name of the domain ("example.local/"), the form name translation takes.
        /// </summary>
        public string TranslationName
        {
            get { return Value + "/"; }
        }

        /// <summary>
        /// Determines whether the value is the DNS name or canonical name of a domain.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value names a domain; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            return value != null && HasValidLabels(value.TrimEnd('/'));
        }

        private static string ToDnsName(string value)
        {
            if (!IsValidFormat(value))
            {
                throw new ArgumentException("'" + value + "' is not a domain DNS name", "value");
            }
            return value.TrimEnd('/');
        }
    }
}
