using System;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of a flat name: an account or computer name without a domain, for example "PC1"
    /// or "jsmith".
    /// </summary>
    public class NameFlat
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NameFlat"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="ArgumentException">The value is empty or holds a domain part.</exception>
        public NameFlat(string value)
        {
            if (String.IsNullOrEmpty(value) || value.Contains("\\"))
            {
                throw new ArgumentException("'" + value + "' is not a flat name", "value");
            }
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Translates the name to its sam-compatible form ("EXAMPLE\PC1$"). A flat name carries no
        /// format of its own, so name translation is left to guess it.
        /// </summary>
        /// <returns>The sam-compatible name.</returns>
        public NameSamCompatible GetSamCompatibleName()
        {
            return new NameSamCompatible(NameTranslater.Translate(Value, ExtendedNameFormat.Unknown, ExtendedNameFormat.SamCompatible));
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
