/*
 * Maps a boolean to Visible or Collapsed for WPF bindings. The reverse mapping yields true only
 * for Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DralaLio.UI.Dialogs
{
    /// <summary>
    /// Converter to bind boolean to visibility
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything but a boxed true collapses the element, including null or a non-bool value.
            return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is Visibility v && v == Visibility.Visible;
        }
    }
}
