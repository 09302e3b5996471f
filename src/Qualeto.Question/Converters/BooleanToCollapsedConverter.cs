/*
 * Maps a bound boolean to WPF visibility in reverse, hiding the element when the value is true,
 * for use in bindings through IValueConverter.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Qualeto.Question.Converters
{
    public class BooleanToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
            {
                bool state = (bool)value;
                return state ? Visibility.Collapsed : Visibility.Visible;
            }

            // A null or non-bool value leaves the element shown.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the Visibility as it came in, without turning it back into a bool.
            return value;
        }
    }
}
