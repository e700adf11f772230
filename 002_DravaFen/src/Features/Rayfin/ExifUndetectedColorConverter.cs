/*
 * One-way WPF converter that colours a status value: "undetected" in any letter case gives a red
 * brush, and anything else, null included, gives Lime.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DravaFen.Features.Rayfin
{
    public class ExifUndetectedColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value?.ToString().ToLower() == "undetected")
            {
                return new BrushConverter().ConvertFrom("#ED4337");
            }
            return Brushes.Lime;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack throws, so bindings that use this converter must be one-way.
            throw new NotImplementedException();
        }
    }
}
