/*
 * Renders a DateTime in invariant "yyyy-MM-dd HH:mm:ss" form tagged with its Kind. For UTC and
 * local values it adds the converted time, so both clocks appear in the log, and the log level is
 * not used.
 */
using System;
using System.Globalization;

namespace Dalnovik.Diagnostics
{
    public class DateTimeLogger :
        ITypeLogger<DateTime>
    {
        #region Implementation of ITypeLogger

        public string ToString(Object value, int logLevel)
        {
            return ToString((DateTime) value, logLevel);
        }

        #endregion

        #region Implementation of ITypeLogger<DateTime>

        public string ToString(DateTime value, int logLevel)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    // The backslashes make '-' and ':' literal, so the separators stay the same
                    // whatever the culture's date or time separator is. The output shape is
                    // "[Utc:<utc time> (Local:<local time>)]", and the Local case mirrors it with
                    // the order swapped.
                    var utcValue = value.ToString(@"yyyy\-MM\-dd HH\:mm\:ss", CultureInfo.InvariantCulture);
                    var localValue = value.ToLocalTime().ToString(@"yyyy\-MM\-dd HH\:mm\:ss", CultureInfo.InvariantCulture);

                    return string.Format(CultureInfo.InvariantCulture, "[{0}:{1} ({2}:{3})]",
                                                     DateTimeKind.Utc, utcValue,
                                                     DateTimeKind.Local, localValue);

                case DateTimeKind.Local:
                    localValue = value.ToString(@"yyyy\-MM\-dd HH\:mm\:ss", CultureInfo.InvariantCulture);
                    utcValue = value.ToUniversalTime().ToString(@"yyyy\-MM\-dd HH\:mm\:ss", CultureInfo.InvariantCulture);
                    
                    return string.Format(CultureInfo.InvariantCulture, "[{0}:{1} ({2}:{3})]",
                                                     DateTimeKind.Local, localValue,
                                                     DateTimeKind.Utc, utcValue);
            }

            // Unspecified values fall through to here with no conversion attempted, giving
            // "[<time> (Unspecified)]".
            return string.Format(CultureInfo.InvariantCulture, "[{0} ({1})]", 
                                 value.ToString(@"yyyy\-MM\-dd HH\:mm\:ss", CultureInfo.InvariantCulture),
                                 value.Kind);
        }

        #endregion

    }
}
