#region

using System;
using System.Globalization;
using System.Linq;
using System.Xml;

#endregion

namespace Dalnovik.Xml
{
    /// <summary>
    /// This class provides helper methods simplifying the work with reading and writing XML. 
    /// </summary>
    public static class XmlHelper
    {
        #region GetAttribute

        /// <summary>
        ///  Gets a DateTime attribute from the element.
        /// </summary>   
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a DateTime</exception>
        public static DateTime GetDateTime(XmlElement element, string attributeName)
        {
            // The missing-case default is never returned, because throwIfMissing is true;
            // DateTime.MinValue only fills the parameter.
            return GetDateTime(element, attributeName, DateTime.MinValue, true);
        }

        /// <summary>
        ///  Gets a DateTime attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found and no default value has been specified.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a DateTime</exception>
        public static DateTime GetDateTime(XmlElement element, string attributeName, DateTime? defaultValue)
        {
            // A null default means the attribute is required, so the call is routed to the
            // throwing overload.
            if (!defaultValue.HasValue)
            {
                return GetDateTime(element, attributeName);
            }
            else
            {
                return GetDateTime(element, attributeName, defaultValue.Value, false);
            }
        }

        /// <summary>
        ///  Gets a TimpeSpan attribute from the element.
        /// </summary>   
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a TimeSpan</exception>
        public static TimeSpan GetTimeSpan(XmlElement element, string attributeName)
        {
            // TimeSpan.MinValue is never returned here; a missing attribute throws instead.
            return GetTimeSpan(element, attributeName, TimeSpan.MinValue, true);
        }

        /// <summary>
        ///  Gets a TimpeSpan attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found and no default value has been specified.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a TimeSpan</exception>
        public static TimeSpan GetTimeSpan(XmlElement element, string attributeName, TimeSpan? defaultValue)
        {
            // Null means required: this goes to the overload that throws when the attribute is
            // absent.
            if (!defaultValue.HasValue)
            {
                return GetTimeSpan(element, attributeName);
            }

            else
            {
                return GetTimeSpan(element, attributeName, defaultValue.Value, false);
            }
        }

        /// <summary>
        /// Gets a bool attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a bool</exception>
        public static bool GetBool(XmlElement element, string attributeName)
        {
            // The false passed here is never returned, because a missing attribute throws.
            return GetBool(element, attributeName, false, true);
        }

        /// <summary>
        /// Gets a bool attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found and no default value has been specified.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a bool</exception>
        public static bool GetBool(XmlElement element, string attributeName, bool? defaultValue)
        {
            // Null means required; a value means optional with that fallback.
            if (!defaultValue.HasValue)
            {
                return GetBool(element, attributeName);
            }
            else
            {
                return GetBool(element, attributeName, defaultValue.Value, false);
            }
        }

        /// <summary>
        ///  Gets a enumerated attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The default value of the attribute.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        public static Enum GetEnum(XmlElement element, string attributeName, Enum defaultValue)
        {
            // The default doubles as the type source for parsing, so it must not be null; the
            // lookup on the next line would throw.
            Enum attributeValue = defaultValue;
            Type defaultValueType = defaultValue.GetType();

            // The presence check is needed because GetAttribute returns an empty string for a
            // missing attribute, which is not the same as an empty value.
            if (element.Attributes[attributeName] != null)
            {
                string attributeValueString = element.GetAttribute(attributeName);

                try
                {
                    // Enum.Parse is case-sensitive here and also accepts numeric strings, so "3"
                    // parses even when no member has that value.
                    attributeValue = (Enum)Enum.Parse(defaultValueType, attributeValueString);
                }
                catch
                {
                    throw new XmlSerializationAttributeCastException(attributeName, attributeValueString, defaultValueType);
                }
            }


            return attributeValue;
        }

        /// <summary>
        /// Gets a guid attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a guid.</exception>
        public static Guid GetGuid(XmlElement element, string attributeName)
        {
            // default(Guid) is never returned; a missing attribute throws.
            return GetGuid(element, attributeName, default(Guid), true);
        }

        /// <summary>
        /// Gets a guid attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found and no default value has been specified.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a guid.</exception>
        public static Guid GetGuid(XmlElement element, string attributeName, Guid? defaultValue)
        {
            // Null means required; otherwise the given Guid is used when the attribute is absent.
            if (!defaultValue.HasValue)
            {
                return GetGuid(element, attributeName);
            }
            else
            {
                return GetGuid(element, attributeName, defaultValue.Value, false);
            }
        }

        /// <summary>
        /// Gets an int attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to an int.</exception>
        public static int GetInt(XmlElement element, string attributeName)
        {
            // Zero is never returned for a missing attribute here; that case throws.
            return GetInt(element, attributeName, 0, true);
        }

        /// <summary>
        /// Gets an int attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found and no default value has been specified.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to an int.</exception>
        public static int GetInt(XmlElement element, string attributeName, int? defaultValue)
        {
            // Null means required; otherwise the value is the fallback for an absent attribute.
            if (!defaultValue.HasValue)
            {
                return GetInt(element, attributeName);
            }
            else
            {
                return GetInt(element, attributeName, defaultValue.Value, false);
            }
        }

        /// <summary>
        /// Gets an double attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a double.</exception>
        public static double GetDouble(XmlElement element, string attributeName)
        {
            // Zero is never returned for a missing attribute; that case throws.
            return GetDouble(element, attributeName, 0d, true);
        }

        /// <summary>
        /// Gets a double attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found and no default value has been specified.</exception>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a double.</exception>
        public static double GetDouble(XmlElement element, string attributeName, double? defaultValue)
        {
            // Null means required; otherwise the value is the fallback for an absent attribute.
            if (!defaultValue.HasValue)
            {
                return GetDouble(element, attributeName);
            }
            else
            {
                return GetDouble(element, attributeName, defaultValue.Value, false);
            }
        }

        /// <summary>
        /// Gets a nullable int attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present, otherwise null.</returns>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to an int.</exception>
        public static int? GetNullableInt(XmlElement element, string attributeName)
        {
            int? value = null;

            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);

                int intValue;
                // Invariant culture and NumberStyles.Integer allow surrounding whitespace and a
                // leading sign only; "1,000" fails.
                if (int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                {
                    value = intValue;
                }
                else
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(int?));
                }
            }

            return value;
        }


        /// <summary>
        /// Gets a string attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present.</returns>
        /// <exception cref="XmlSerializationAttributeMissingException">Thrown when the attribute can not be found.</exception>
        public static string GetString(XmlElement element, string attributeName)
        {
            // The null default is never returned, because a missing attribute throws.
            return GetString(element, attributeName, null, true);
        }

        /// <summary>
        /// Gets a string attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The default value of the attribute. If no value is specified no attribute will be created and an exception thrown.</param>
        /// <returns>The value of the attribute if it is present, otherwise the default value.</returns>
        public static string GetString(XmlElement element, string attributeName, string defaultValue)
        {
            return GetString(element, attributeName, defaultValue, false);
        }

        /// <summary>
        /// Gets a DateTime? attribute from the element.
        /// </summary>
        /// <param name="element">The element from which the attribute should be read.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute if it is present, otherwise null.</returns>
        /// <exception cref="XmlSerializationAttributeCastException">Thrown when the attribute cannot be cast to a DateTime.</exception>
        public static DateTime? GetNullableDateTime(XmlElement element, string attributeName)
        {
            DateTime? value = null;

            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);

                DateTime dateTimeValue;
                // "u" is the universal sortable pattern, such as "2000-01-02 03:04:05Z"; this
                // matches what SetDateTime writes. The parsed Kind stays Unspecified.
                if (DateTime.TryParseExact(valueString, "u", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue))
                {
                    value = dateTimeValue;
                }
                else
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(DateTime));
                }
            }

            return value;
        }

        #endregion

        #region PrivateGetAttribute

        /// <summary>
        /// This and the helpers below share one rule: present and bad means a cast error; absent
        /// means the default, or a missing error when throwIfMissing is set.
        /// </summary>
        private static DateTime GetDateTime(XmlElement element, string attributeName, DateTime defaultValue, bool throwIfMissing)
        {
            DateTime dateTimeValue = defaultValue;

            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);

                // TryParseExact sets the out value to MinValue on failure, but the throw means
                // that value never escapes.
                if (!DateTime.TryParseExact(valueString, "u", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue))
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(DateTime));
                }
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return dateTimeValue;
        }

        private static TimeSpan GetTimeSpan(XmlElement element, string attributeName, TimeSpan defaultValue, bool throwIfMissing)
        {
            TimeSpan timeSpanValue = defaultValue;
            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);

                // This parse uses the current culture, not invariant; it reads the "c" text that
                // SetTimeSpan writes, such as "1.02:03:04".
                if (!TimeSpan.TryParse(valueString, out timeSpanValue))
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(TimeSpan));
                }
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return timeSpanValue;
        }

        private static bool GetBool(XmlElement element, string attributeName, bool defaultValue, bool throwIfMissing)
        {
            bool boolValue = defaultValue;

            if (element.Attributes[attributeName] != null) 
            {
                // The value is lowercased before parsing; bool.TryParse already ignores case, so
                // this mostly shapes the text placed in the cast error.
                string valueString = element.GetAttribute(attributeName).ToLowerInvariant();

                if (!bool.TryParse(valueString, out boolValue))
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(bool));
                }
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return boolValue;
        }

        private static Guid GetGuid(XmlElement element, string attributeName, Guid defaultValue, bool throwIfMissing)
        {
            Guid guidValue = defaultValue;

            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);

                try
                {
                    // The Guid constructor accepts several layouts, such as with or without braces
                    // or hyphens; any failure becomes a cast error.
                    guidValue = new Guid(valueString);
                }
                catch
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(Guid));
                }
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return guidValue;
        }

        private static int GetInt(XmlElement element, string attributeName, int defaultValue, bool throwIfMissing)
        {
            int intValue = defaultValue;

            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);


                // Invariant culture keeps values the same on every machine; "-5" parses, "5.0"
                // does not.
                if (!int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(int));
                }
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return intValue;
        }

        private static double GetDouble(XmlElement element, string attributeName, double defaultValue, bool throwIfMissing)
        {
            double doubleValue = defaultValue;

            if (element.Attributes[attributeName] != null)
            {
                string valueString = element.GetAttribute(attributeName);

                // NumberStyles.Float allows a decimal point and exponent but not thousands
                // separators; "1e3" reads as 1000.
                if (!double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                {
                    throw new XmlSerializationAttributeCastException(attributeName, valueString, typeof(double));
                }
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return doubleValue;
        }

        private static string GetString(XmlElement element, string attributeName, string defaultValue, bool throwIfMissing)
        {
            string stringValue = defaultValue;

            if (element.Attributes[attributeName] != null)
            {
                // An empty attribute value is returned as "", not replaced by the default.
                stringValue = element.GetAttribute(attributeName);
            }
            else if (throwIfMissing)
            {
                throw new XmlSerializationAttributeMissingException(element.Name, attributeName);
            }

            return stringValue;
        }

        #endregion

        #region setAttribute

        /// <summary>
        /// Sets a DateTime? attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetDateTime(XmlElement element, string attributeName, DateTime? value)
        {
            // A null value writes nothing and leaves any existing attribute unchanged, so reading
            // it back gives null or the default.
            if (value != null)
                element.SetAttribute(attributeName, value.Value.ToString("u"));
        }

        /// <summary>
        /// Sets a TimeSpan attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetTimeSpan(XmlElement element, string attributeName, TimeSpan value)
        {
            // The invariant "c" format, as in "1.02:03:04", which TimeSpan.TryParse reads back.
            element.SetAttribute(attributeName, value.ToString());
        }

        /// <summary>
        /// Sets a bool attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetBool(XmlElement element, string attributeName, bool value)
        {
            // Lowercased to "true" or "false", the form that XML schemas use.
            element.SetAttribute(attributeName, value.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Sets a enumerated attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetEnum(XmlElement element, string attributeName, Enum value)
        {
            // Writes the member name, or a comma list for combined flags; Enum.Parse reads both
            // forms back.
            element.SetAttribute(attributeName, value.ToString());
        }

        /// <summary>
        /// Sets a guid attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetGuid(XmlElement element, string attributeName, Guid value)
        {
            element.SetAttribute(attributeName, value.ToString());
        }

        /// <summary>
        /// Sets an int attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetInt(XmlElement element, string attributeName, int? value)
        {
            // A null value adds nothing and leaves any earlier attribute in place.
            if (value.HasValue)
                element.SetAttribute(attributeName, value.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets an double attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetDouble(XmlElement element, string attributeName, double value)
        {
            // ToString with invariant culture can round on older frameworks; "R" would be needed
            // for an exact round trip.
            element.SetAttribute(attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets a type attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetType(XmlElement element, string attributeName, Type value)
        {
            // Type.ToString gives the full name without the assembly, so it is not enough to load
            // the type from another assembly.
            element.SetAttribute(attributeName, value.ToString());
        }

        /// <summary>
        /// Sets a string attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        public static void SetString(XmlElement element, string attributeName, string value)
        {
            // A null value writes an empty attribute, since SetAttribute stores it as "".
            element.SetAttribute(attributeName, value);
        }

        /// <summary>
        /// Sets a string attribute of an element.
        /// </summary>
        /// <param name="element">The element to which the attribute should be added.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="value">The value that should be contained in the attribute.</param>
        /// <param name="addAttributeIfValueIsNullOrEmpty">Determines whether the attribute should be added or not if the given value is null or empty</param>
        public static void SetString(XmlElement element, string attributeName, string value, bool addAttributeIfValueIsNullOrEmpty)
        {
            bool addAttribute = false;
            bool valueIsNullOrEmpty = String.IsNullOrEmpty(value);

            // Written when the value is non-empty, or when the caller asks for empty values to be
            // kept too.
            if (!valueIsNullOrEmpty || addAttributeIfValueIsNullOrEmpty)
            {
                addAttribute = true;
            }

            if (addAttribute)
            {
                SetString(element, attributeName, value);
            }
        }

        #endregion
    }
}
