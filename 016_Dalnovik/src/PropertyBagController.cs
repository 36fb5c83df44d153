using Dalnovik.Reflection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Dalnovik
{
    /// <summary>
    /// Converts between an object's properties and a string dictionary for the persisters.
    /// </summary>
    public static class PropertyBagController
    {
        private const string DateFormat = "yyyyMMdd";

        /// <summary>
        /// Every public property named by a key is set, whether or not it carries
        /// PersistedProperty. Keys with no matching property are skipped.
        /// </summary>
        public static void SetProperties(object target, IDictionary<string, string> properties)
        {
            // Attempt to set every property in the provided list.
            foreach (KeyValuePair<string, string> property in properties)
            {
                // Find the actual property under the name provided.
                PropertyInfo propertyInfo = target.GetType().GetProperty(property.Key);

                // If the property found exist on the target, set it to the value.
                if (propertyInfo != null)
                {
                    // Parse the value according to the property type.
                    // When adding support for new types, be sure to add it in GetProperties as well.
                    if (propertyInfo.PropertyType == typeof(int?))
                    {
                        int parsedValue = int.Parse(property.Value);
                        propertyInfo.SetValue(target, parsedValue, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else if (propertyInfo.PropertyType == typeof(long?))
                    {
                        long parsedValue = long.Parse(property.Value);
                        propertyInfo.SetValue(target, parsedValue, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else if (propertyInfo.PropertyType == typeof(DateTime?))
                    {
                        DateTime parsedValue = DateTime.Parse(property.Value);
                        propertyInfo.SetValue(target, parsedValue, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else if (typeof(Enum).IsAssignableFrom(propertyInfo.PropertyType))
                    {
                        object parsedValue = Enum.Parse(propertyInfo.PropertyType, property.Value, true);
                        propertyInfo.SetValue(target, parsedValue, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Doesn't really need to be parsed, is already a string.
                        propertyInfo.SetValue(target, property.Value, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);
                    }
                }
            }
        }


        /// <summary>
        /// Only public properties with PersistedProperty are read. Null values are left out, so a
        /// later SetProperties keeps the target's existing value for them.
        /// </summary>
        public static IDictionary<string, string> GetProperties(object target)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();

            // Cache the type of the persited property attribute for faster lookup.
            Type type = typeof(PersistedPropertyAttribute);

            // Find all properties with attribute for the type provided.
            foreach (PropertyInfo propertyInfo in target.GetType().GetProperties())
            {
                // Get the persited property attribute on the current property.
                PersistedPropertyAttribute persistedPropertyAttribute = ReflectionHelper.GetAttribute(propertyInfo, type) as PersistedPropertyAttribute;

                // Continue if the property has the persisted property attribute.
                if (persistedPropertyAttribute != null)
                {
                    // Get the value of the current property.
                    object propertyValue = propertyInfo.GetValue(target, BindingFlags.GetProperty, null, null, CultureInfo.InvariantCulture);

                    // If the value was not null, convert the property into a string
                    // before adding it to the dictionary.
                    // If the value is null, the property is omitted.
                    if (propertyValue != null)
                    {
                        string value;

                        // When adding support for new types, be sure to add it in SetProperties as well.
                        if (propertyValue.GetType() == typeof(DateTime?))
                        {
                            DateTime? nullableDate = (DateTime?)propertyValue;
                            value = nullableDate.Value.ToString(DateFormat);
                        }
                        else
                        {
                            // Use the automatic conversion to string on the value object.
                            value = propertyValue.ToString();
                        }

                        // Add the property with its name and value.
                        properties.Add(propertyInfo.Name, value);
                    }
                }
            }

            return properties;
        }
    }
}
