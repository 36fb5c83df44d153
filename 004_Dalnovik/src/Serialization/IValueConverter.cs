using System;

namespace Dalnovik.Serialization
{
    /// <summary>
    /// Maps one member type to and from a string for text persistence.
    /// </summary>
    internal interface IValueConverter
    {
        /// <summary>
        /// Gets a <see cref="System.Type" /> value that specifies the type of member that this converter converts.
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// Converts the value of any member of some type into a string
        /// </summary>
        /// <param name="value">A value of any type represented as <see cref="T:System.Object" /></param>
        /// <returns>
        /// The string representation of <paramref name="value" />.
        /// </returns>
        string ConvertToString(object value);

        /// <summary>
        /// Converts a string into value of the appropriate type.
        /// </summary>
        /// <param name="value">The value to convert, must not be null</param>
        /// <param name="type">The type to convert value into, must not be null</param>
        /// <returns>
        /// An instance of the appropriate type.
        /// </returns>
        object ConvertFromString(string value, Type type);
    }
}
