using System;
using System.Collections.Generic;
using System.Linq;

using System.Globalization;

namespace Dalnovik.Email
{
    /// <summary>
    /// Helpers that turn "key=value" text lines into a dictionary and back, and read typed values
    /// from it. Keys are matched with the dictionary's own comparer, which is case-sensitive here.
    /// </summary>
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Each entry must contain at least one '='. A duplicate key makes Dictionary.Add throw
        /// ArgumentException, and a null entry throws on Split.
        /// </summary>
        public static IDictionary<string, string> ToPropertyBag(this IEnumerable<string> list)
        {
            // We split on the first occurence of '=' in order to have '=' as a valid part of the value
            var splitChars = new[] {'='};

            var dictionary = new Dictionary<string, string>();
            foreach (var pair in list)
            {
                // Splitting into at most 2 parts keeps later '=' in the value: "a=b=c" gives key
                // "a" and value "b=c". "a=" gives an empty value.
                var keyAndValue = pair.Split(splitChars, 2);
                if (keyAndValue.Length != 2)
                    throw new ArgumentException("The serialized property is expected to be on the format key=value, the current value is " + pair + " and cannot be parsed.");

                var key = keyAndValue[0];
                var value = keyAndValue[1];

                dictionary.Add(key, value);
            }

            return dictionary;
        }

        public static IEnumerable<string> ToPropertyBagList(this IDictionary<string, string> dictionary)
        {
            // A key containing '=' does not round-trip, because the first '=' is taken as the
            // separator when the list is read back.
            return dictionary.Select(pair => pair.Key + "=" + pair.Value).ToList();
        }

        // Retrieve the value for the specified keyName
        // If not present, an exception will be thrown
        public static string GetString(this IDictionary<string, string> dictionary, string keyName)
        {
            string value;
            if (!dictionary.TryGetValue(keyName, out value))
                throw new Exception("The required property " + keyName + " is missing from the serialized data.");

            return value;
        }

        // Retrieve the first value present in the list of keyNameCandidates, or a default value if none is found
        public static string GetString(this IDictionary<string, string> dictionary, IEnumerable<string> keyNameCandidates, string defaultValue)
        {
            string result = null;
            // Any stops at the first candidate found, so earlier names win over later ones. A key
            // that is present with a null value also returns null and not the default.
            return keyNameCandidates.Any(keyName => dictionary.TryGetValue(keyName, out result)) ? result : defaultValue;
        }

        // Retrieve the first value present in the list of keyNameCandidates. If none are present, an exception is throws
        public static string GetString(this IDictionary<string, string> dictionary, IEnumerable<string> keyNameCandidates)
        {
            var items = keyNameCandidates.ToList();
            if (items.Count == 0)
                throw new ArgumentException("keyNameCandidates must contain at least one element.", "keyNameCandidates");
            string result = null;
            // A key that is present with a null value counts as missing here. The message names
            // only the first candidate.
            string value = items.Any(keyName => dictionary.TryGetValue(keyName, out result)) ? result : null;

            if (value == null)
                throw new Exception("The required property " + items.First() + " is missing from the serialized data.");

            return value;
        }

        // Retrieve the value for the specified keyName. If not present, the default value is returned
        public static string GetString(this IDictionary<string, string> dictionary, string keyName, string defaultValue)
        {
            string value;
            value = !dictionary.TryGetValue(keyName, out value) ? defaultValue : value;

            return value;
        }

        // Retrieve the value for the specified keyName
        // If not present, null will be returned
        public static int? GetNullableInt(this IDictionary<string, string> dictionary, string keyName)
        {
            var result = GetString(dictionary, keyName, null);
            // A present but empty value gives null. Any other text must be an invariant-culture
            // integer, or int.Parse throws.
            return !String.IsNullOrEmpty(result) ? int.Parse(result, CultureInfo.InvariantCulture) : default(int?);
        }

        // Retrieve the value for the specified keyName
        // If empty, false will be returned
        public static bool GetBool(this IDictionary<string, string> dictionary, string keyName)
        {
            var value = GetString(dictionary, keyName);
            // The key is required. bool.Parse accepts "True" or "False" in any case and throws on
            // anything else.
            return !String.IsNullOrEmpty(value) ? bool.Parse(value) : false;
        }

        // Retrieve the value for the specified keyName
        // If not present, the default value will be returned
        public static bool GetBool(this IDictionary<string, string> dictionary, string keyName, bool defaultValue)
        {
            // The default is rendered as "True" or "False" so that the same bool.Parse path
            // handles both the found and the default case.
            var value = GetString(dictionary, keyName, defaultValue.ToString(CultureInfo.InvariantCulture));
            return bool.Parse(value);
        }

        // Retrieve the value for the specified keyName
        // If empty, the value 0 be returned
        public static int GetInt(this IDictionary<string, string> dictionary, string keyName)
        {
            var value = GetString(dictionary, keyName);
            return !String.IsNullOrEmpty(value) ? Int32.Parse(value, CultureInfo.InvariantCulture) : 0;
        }

        // Retrieve the value for the specified keyName
        // If not present, the default value will be returned
        public static int GetInt(this IDictionary<string, string> dictionary, string keyName, int defaultValue)
        {
            return int.Parse(GetString(dictionary, keyName, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        // Retrieve the first value present in the list of keyNameCandidates, or a default value if none is found
        public static int GetInt(this IDictionary<string, string> dictionary, IEnumerable<string> keyNameCandidates, int defaultValue)
        {
            return int.Parse(GetString(dictionary, keyNameCandidates, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The key is required and the result is never null, despite the nullable return type.
        /// </summary>
        public static DateTime? GetNullableDateTime(this IDictionary<string, string> dictionary, string keyName, string format)
        {
            return DateTime.ParseExact(GetString(dictionary, keyName), format, CultureInfo.InvariantCulture);
        }

        public static DateTime GetDateTime(this IDictionary<string, string> dictionary, string keyName, string format)
        {
            return DateTime.ParseExact(GetString(dictionary, keyName), format, CultureInfo.InvariantCulture);
        }
    }
}
