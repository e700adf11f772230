/*
 * Turns a value into a lowercase extension with a leading dot, e.g. "PNG" becomes ".png"; null
 * also gives ".png". ToLower follows the current culture.
 */
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters
{
    public class ImageEncoderToFileExtension : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value != null) ? "." + value.ToString().ToLower() : ".png";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
