/*
 * Turns a bound resource name into a DrawingBrush for WPF bindings by looking it up in the
 * application's resources. When the value is not a string, the lookup throws, or the resource is
 * not a DrawingBrush, it returns the "Remote2" resource instead.
 */
using System;
using System.Windows.Media;
using System.Windows;
using System.Windows.Data;
using Dalnovik.Diagnostics;
using System.Globalization;


namespace Dalnovik.Adx.UI {
   public class CommandNameToImageConverter : IValueConverter {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
         string resourceName = value as string;
         if (resourceName != null) {
            try {
               object imageResource = Application.Current.FindResource(resourceName);
               DrawingBrush drawingimage = imageResource as DrawingBrush;
               if (drawingimage != null) {
                  return drawingimage;
               }
            }
            catch { }
         }
         // This lookup sits outside the try, so if "Remote2" is itself missing, FindResource's
         // exception reaches the caller.
         return Application.Current.FindResource("Remote2");
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
         throw new System.InvalidOperationException("Images cannot be converted back to command names");
      }
   }
}
