/*
 * Converts between an object's public properties and a string-to-string dictionary through
 * reflection. GetProperties reads the marked properties into strings, and SetProperties parses
 * strings back into the property types. A persister stores the dictionary in between. DateFormat
 * is the date form shared by both directions, so dates written by one can be read by the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Dalnovik.Reflection;

namespace Dalnovik
{
    /// <summary>
    /// Class PropertyBagController.
    /// </summary>
    public static class PropertyBagController
    {
        /// <summary>
        /// Eight digits of year, month and day, with no time part. Parsing always uses the
        /// invariant culture.
        /// </summary>
        private const string DateFormat = "yyyyMMdd";

        /// <summary>
        /// Sets the properties.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="properties">The properties.</param>
        public static void SetProperties(object target, IDictionary<string, string> properties)
        {
            // Keys are matched to property names case-sensitively. A key with no matching public
            // property is skipped, and a property with no key keeps its current value. The
            // PersistedPropertyAttribute marker is not checked here.
            foreach (KeyValuePair<string, string> keyValuePair in properties)
            {
                PropertyInfo property = target.GetType().GetProperty(keyValuePair.Key);
                if (property != null)
                {
                    // int.Parse and long.Parse use the current culture and throw FormatException
                    // or OverflowException on bad text, so one bad stored value aborts the whole
                    // load.
                    if (property.PropertyType == typeof(int?))
                    {
                        int value = int.Parse(keyValuePair.Value);
                        property.SetValue(target, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else if (property.PropertyType == typeof(long?))
                    {
                        long value = long.Parse(keyValuePair.Value);
                        property.SetValue(target, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else if (property.PropertyType == typeof(DateTime?))
                    {
                        // The exact compact form is tried first. Any other text falls back to
                        // DateTime.Parse in the current culture, which throws if that fails too.
                        DateTime value = DateTime.TryParseExact(keyValuePair.Value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime saved) ? saved : DateTime.Parse(keyValuePair.Value);
                        property.SetValue(target, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else if (typeof(Enum).IsAssignableFrom(property.PropertyType))
                    {
                        // Parsing ignores case, so a stored value of "trial" still matches a
                        // member named Trial. Numeric text is also accepted by Enum.Parse.
                        object value = Enum.Parse(property.PropertyType, keyValuePair.Value, true);
                        property.SetValue(target, value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // The raw string is assigned as is, so this branch works only for string
                        // properties. Any other type makes SetValue throw.
                        property.SetValue(target, keyValuePair.Value, BindingFlags.SetProperty,
                            null, null, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <returns>IDictionary{System.StringSystem.String}.</returns>
        public static IDictionary<string, string> GetProperties(object target)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            Type dataType = typeof(PersistedPropertyAttribute);
            foreach (PropertyInfo property in target.GetType().GetProperties())
            {
                // Only properties for which ReflectionHelper returns a PersistedPropertyAttribute
                // are exported. Unmarked properties never reach the dictionary.
                PersistedPropertyAttribute attribute = (PersistedPropertyAttribute)ReflectionHelper.GetAttribute(property, dataType);

                if (attribute != null)
                {
                    object value = property.GetValue(target, BindingFlags.GetProperty, null, null, CultureInfo.InvariantCulture);

                    // Null values add no key at all. A cleared nullable is therefore absent on the
                    // next load and keeps its default there.
                    if (value != null)
                    {
                        string renderedValue;
                        if (value.GetType() == typeof(DateTime?))
                        {
                            renderedValue = ((DateTime?)value).Value.ToString(DateFormat);
                        }
                        else
                        {
                            // Enums render as their member name, which Enum.Parse in SetProperties
                            // accepts back.
                            renderedValue = value.ToString();
                        }
                        retVal.Add(property.Name, renderedValue);
                    }

                }
            }
            return retVal;
        }

    }
}
