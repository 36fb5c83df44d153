/*
 * Accepts a bound value only when it is a string that Int32.TryParse reads as a 32-bit integer.
 * Null, non-string or out-of-range input fails with the localized integer message.
 */
using System;
using System.Windows.Controls;
using System.Globalization;
using Dalnovik.Adx.UI.Properties;

namespace Dalnovik.Adx.UI
{
    class IntegerValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string v = value as string;

            int val;
            if (v != null && Int32.TryParse(v, out val))
            {
                return ValidationResult.ValidResult;

            }
            return new ValidationResult(false, Properties.Resources.ValidationMessageInteger);

        }
    }
}
