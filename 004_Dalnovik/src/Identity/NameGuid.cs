using System;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Encapsulation of an objectGUID in the form name translation uses,
    /// "{4fa050f0-f561-11cf-bdd9-00aa003a77b6}".
    /// </summary>
    public class NameGuid
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NameGuid"/> class.
        /// </summary>
        /// <param name="value">The guid, with or without braces.</param>
        /// <exception cref="ArgumentException">The value is not a guid.</exception>
        public NameGuid(string value)
        {
            Guid guid;
            if (!TryParse(value, out guid))
            {
                throw new ArgumentException("'" + value + "' is not a guid", "value");
            }
            Value = guid.ToString("B");
        }

        /// <summary>
        /// Gets the value, in braces.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the value is a guid, written with hyphens, in braces or not.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if the value is a guid; otherwise, <c>false</c>.</returns>
        public static bool IsValidFormat(string value)
        {
            Guid guid;
            return TryParse(value, out guid);
        }

        private static bool TryParse(string value, out Guid guid)
        {
            return Guid.TryParseExact(value, "B", out guid) || Guid.TryParseExact(value, "D", out guid);
        }

        /// <summary>
        /// Translates the guid to the sam-compatible name of its object.
        /// </summary>
        /// <returns>The sam-compatible name.</returns>
        public NameSamCompatible GetSamCompatibleName()
        {
            return new NameSamCompatible(NameTranslater.Translate(Value, ExtendedNameFormat.UniqueId, ExtendedNameFormat.SamCompatible));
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
