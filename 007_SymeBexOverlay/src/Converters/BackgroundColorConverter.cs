/*
 * Converts between a stored color string of the form name(alpha), such as "Red(255)", and the bare
 * color name shown in the UI, with "White(0)" standing for "Transparent".
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace SymeBex.Overlay.Converters
{
    public class BackgroundColorConverter : IValueConverter
    {
        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              CultureInfo culture)
        {
            if (value.ToString() == "White(0)")
            {
                return "Transparent";
            }

            // Keeps only the first run of word characters, so "Black(128)" becomes "Black" and the
            // alpha part is dropped.
            return Regex.Match(value.ToString(), "\\w+").Value;
        }

        public object ConvertBack(object value,
                                  Type targetType,
                                  object parameter,
                                  CultureInfo culture)
        {
            if ((value != null ? value.ToString() : null) == "Transparent")
            {
                return "White(0)";
            }

            // Any other name gets full alpha appended, so "Red" gives "Red(255)" and a null value
            // gives "White(255)".
            return ((value != null ? value.ToString() : null) ?? "White") + "(255)";
        }
    }
}
