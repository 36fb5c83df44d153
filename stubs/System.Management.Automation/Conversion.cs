// Stands in for the type conversion of Windows PowerShell's System.Management.Automation (ConvertThroughString and
// the engine's own argument conversion): values to the parameter types the project's cmdlets declare.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace System.Management.Automation
{
    /// <summary>
    /// Converts a value by way of its string form, e.g. "5" or 5L to int 5.
    /// </summary>
    public class ConvertThroughString
    {
        public object ConvertFrom(object sourceValue, Type destinationType, IFormatProvider formatProvider, bool ignoreCase)
        {
            object value = sourceValue is PSObject ? ((PSObject)sourceValue).BaseObject : sourceValue;
            string text = value == null ? null : Convert.ToString(value, formatProvider);
            return Converter.ConvertTo(text, destinationType);
        }
    }

    /// <summary>
    /// The engine's conversions: PSObject unwrapping, bool and switches, enums by name or number,
    /// strings, arrays element by element, and IConvertible types with the invariant culture.
    /// </summary>
    internal static class Converter
    {
        /// <summary>
        /// Throws InvalidCastException with a readable message when the value does not convert.
        /// </summary>
        public static object ConvertTo(object value, Type type)
        {
            if (type == typeof(object) || type == typeof(PSObject))
            {
                return type == typeof(PSObject) && value != null ? PSObject.AsPSObject(value) : value;
            }

            if (value is PSObject)
            {
                value = ((PSObject)value).BaseObject;
            }

            if (value == null)
            {
                if (type == typeof(SwitchParameter))
                {
                    return new SwitchParameter(false);
                }

                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            try
            {
                if (type == typeof(bool) || type == typeof(SwitchParameter))
                {
                    bool flag = IsTrue(value);
                    return type == typeof(bool) ? (object)flag : new SwitchParameter(flag);
                }

                if (type == typeof(string))
                {
                    return ToText(value);
                }

                if (type.IsArray)
                {
                    return ToArray(value, type.GetElementType());
                }

                if (type.IsEnum)
                {
                    return ToEnum(value, type);
                }

                // Strings go through Convert.ChangeType, so hexadecimal text such as "0x10" fails
                // here, while PowerShell's numeric conversion accepts it.
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                if (e is InvalidCastException)
                {
                    throw;
                }

                throw new InvalidCastException(CannotConvert(value, type) + " " + e.Message, e);
            }

            throw new InvalidCastException(CannotConvert(value, type));
        }

        /// <summary>
        /// A value's truth: false for null, false, zero, empty strings and empty collections.
        /// </summary>
        public static bool IsTrue(object value)
        {
            if (value is PSObject)
            {
                value = ((PSObject)value).BaseObject;
            }

            if (value == null)
            {
                return false;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            if (value is SwitchParameter)
            {
                return ((SwitchParameter)value).ToBool();
            }

            if (value is string)
            {
                return ((string)value).Length != 0;
            }

            if (value is IConvertible && value.GetType().IsPrimitive)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }

            // A collection is true here as soon as it has one element, and an empty hashtable is
            // false. In PowerShell, a one-element list takes the truth of its element, so @(0) is
            // false, and a hashtable is always true.
            var items = value as IEnumerable;
            return items == null || items.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// The string form of a value; a collection gives its elements joined by spaces.
        /// </summary>
        public static string ToText(object value)
        {
            if (value is PSObject)
            {
                value = ((PSObject)value).BaseObject;
            }

            if (value == null)
            {
                return string.Empty;
            }

            var items = value as IEnumerable;
            if (items != null && !(value is string))
            {
                var parts = new List<string>();
                foreach (object item in items)
                {
                    parts.Add(ToText(item));
                }

                return string.Join(" ", parts.ToArray());
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static Array ToArray(object value, Type elementType)
        {
            var items = new List<object>();
            var enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                foreach (object item in enumerable)
                {
                    items.Add(item);
                }
            }
            else
            {
                items.Add(value);
            }

            Array result = Array.CreateInstance(elementType, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                result.SetValue(ConvertTo(items[i], elementType), i);
            }

            return result;
        }

        private static object ToEnum(object value, Type type)
        {
            var text = value as string;
            if (text != null)
            {
                return Enum.Parse(type, text.Trim(), true);
            }

            object number = Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture);
            if (!Enum.IsDefined(type, number))
            {
                throw new InvalidCastException(CannotConvert(value, type) + " The value is not one of " + string.Join(", ", Enum.GetNames(type)) + ".");
            }

            return Enum.ToObject(type, number);
        }

        private static string CannotConvert(object value, Type type)
        {
            return string.Format(CultureInfo.InvariantCulture, "Cannot convert value \"{0}\" to type \"{1}\".", ToText(value), type.FullName);
        }
    }
}
