/*
 * Converts values of one Type to and from strings; ConvertFromString receives the target type as
 * an argument.
 */
namespace Dalnovik.Serialization
{
    using System;

    internal interface IValueConverter
    {
        Type Type { get; }

        string ConvertToString(object value);

        object ConvertFromString(string value, Type type);
    }
}
