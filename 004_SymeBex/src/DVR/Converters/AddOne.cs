/*
 * One-way WPF converter that adds one to a boxed int, e.g. 0 shows as 1; a value that is not an
 * int fails to unbox, and ConvertBack always throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters
{
    public class AddOne : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (int)value + 1;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
