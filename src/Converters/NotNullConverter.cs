/*
 * Value converter that returns true for any non-null bound value and false for null; converting
 * back is not supported and always throws.
 */
using System;
using Microsoft.Maui.Controls;

namespace RenbeMex.Converters
{
    public class NotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
