namespace Dalnovik.Adx.UI
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// Shows a string array parameter as one comma-separated text and splits the text back on the
    /// commas, each element trimmed.
    /// </summary>
    [ValueConversion(sourceType: typeof(string[]), targetType: typeof(string))]
    class StringArrayConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var values = value as string[];
            return values == null ? string.Empty : String.Join(",", values);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An empty text is no value, so the parameter keeps out of the command line.
            var text = value as string;
            return string.IsNullOrEmpty(text) ? null : text.Split(',').Select(s => s.Trim()).ToArray();
        }

        #endregion
    }
}
