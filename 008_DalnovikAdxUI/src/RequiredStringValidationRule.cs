/*
 * WPF validation rule that fails with the configurable ErrorMessage when the value is null or an
 * empty string; whitespace-only strings and any non-string value pass.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Dalnovik.Adx.UI
{
    class RequiredStringValidationRule : ValidationRule
    {
        public string ErrorMessage
        {
            get;
            set;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (null == value || Equals(value, String.Empty))
            {
                return new ValidationResult(false, ErrorMessage);
            }

            return ValidationResult.ValidResult;
        }
    }
}
