/*
 * Formats any ICollection as its count and, from log level 3 upward, as a bracketed list of its
 * items. Each item is rendered through the shared TypeLogger that registered this instance, so
 * nested collections and registered types are formatted recursively.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Collection Logger returns information about an ICollection.
    /// </summary>
    public class CollectionLogger :
        ITypeLogger<ICollection>
    {
        private readonly TypeLogger _typeLogger;

        public CollectionLogger(TypeLogger typeLogger)
        {
            _typeLogger = typeLogger;
        }

        #region Implementation of ITypeLogger<ICollection>

        public string ToString(ICollection value, int logLevel)
        {
            var stringBuilder = new StringBuilder(string.Format(CultureInfo.CurrentCulture,
                                                                "[Count:{0}]", value.Count));

            // Items are listed only from level 3 and only when Count is positive, and the positive
            // count also keeps the trailing trim below from cutting into the "[Count:0]" prefix.
            // Example: a two-item list holding 1 and "a" at level 3 becomes "[Count:2] ([1],
            // [a])".
            if (logLevel >= 3 && value.Count > 0)
            {
                stringBuilder.Append(" (");
                foreach(var item in value)
                {
                    stringBuilder.AppendFormat("[{0}], ", _typeLogger.GetTypeLog(item, logLevel));
                }

                stringBuilder.Remove(stringBuilder.Length - 2, 2); // Remove last comma.

                stringBuilder.Append(")");
            }

            return stringBuilder.ToString();
        }

        #endregion

        #region Implementation of ITypeLogger

        public string ToString(Object value, int logLevel)
        {
            return ToString((ICollection) value, logLevel);
        }

        #endregion
    }
}
