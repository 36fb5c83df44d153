using System;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of the flat (NetBIOS) name of a domain, for example "EXAMPLE".
    /// </summary>
    public class DomainNameFlat
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DomainNameFlat"/> class.
        /// </summary>
        /// <param name="value">The flat name, or the sam-compatible name of the domain with its trailing backslash ("EXAMPLE\", as name translation gives it).</param>
        /// <exception cref="ArgumentException">The value is not a domain flat name.</exception>
        public DomainNameFlat(string value)
        {
            var name = value == null ? null : value.TrimEnd('\\');
            if (String.IsNullOrEmpty(name) || name.Contains("\\"))
            {
                throw new ArgumentException("'" + value + "' is not a domain flat name", "value");
            }
            Value = name;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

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
