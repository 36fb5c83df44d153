/*
 * Converts a PowerShell SwitchParameter or plain bool from the binding source into a bool for the
 * view. Anything else, including null, throws InvalidCastException.
 */
namespace Dalnovik.Adx.UI
{
    using System;
    using System.Globalization;
    using System.Management.Automation;
    using System.Windows.Data;

    [ValueConversion(sourceType: typeof(SwitchParameter), targetType: typeof(System.Nullable<bool>))]
    class SwitchParameterConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            if (value is bool)
            {
                return (bool)value;
            }
            if (value is SwitchParameter)
            {
                return ((SwitchParameter)value).ToBool();
            }
            throw new InvalidCastException("Cannot cast the value " + value + " to a bool");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The incoming value is returned unchanged, not rewrapped as a SwitchParameter.
            return value;
        }

        #endregion
    }
}
