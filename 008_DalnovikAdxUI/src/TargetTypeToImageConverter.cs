/*
 * Converts a bound value to an ImageSource, using its string form as an application resource key.
 * It returns null when the value is null, the key is missing, or the resource is not an
 * ImageSource, and converting back always throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Dalnovik.Diagnostics;
using System.Windows.Media;

namespace Dalnovik.Adx.UI {
   public class TargetTypeToImageConverter : IValueConverter {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
         try {
            ImageSource imagesource = (ImageSource)Application.Current.FindResource(value.ToString());
            return imagesource;
         }
         catch { 
         }
         return null;
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
         throw new InvalidOperationException("Images cannot be converted back to command names");
      }
   }
}
