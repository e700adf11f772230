/*
 * Converts between a stored float and a shown number. Convert multiplies by 33.33 and rounds up.
 * ConvertBack parses text, clamps it to 0 through 100, multiplies by .03 and rounds to two places,
 * and returns non-numeric text unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravaFen.Features.Rayfin
{
    public class RGBConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Math.Ceiling((float)value * 33.33);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            float result;
            bool isNumeric = float.TryParse((string)value, out result);

            if (isNumeric)
            {
                if (result >= 100)
                    result = 100;
                else if (result <= 0)
                    result = 0;

                // Example: "50" gives 50 * .03 = 1.5, which Convert shows as ceil(1.5 * 33.33) =
                // ceil(49.995) = 50.
                value = Math.Round(result * .03, 2);
            }
            return value;
        }
    }
}
