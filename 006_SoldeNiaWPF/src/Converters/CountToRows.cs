using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// The number of rows a grid of this many items takes: the items fill CountToColumns columns
    /// row by row. Example: 5 items in 3 columns take 2 rows.
    /// </summary>
    public class CountToRows : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int count = Math.Max(1, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
            int columns = (int)new CountToColumns().Convert(count, targetType, parameter, culture);
            return (count + columns - 1) / columns;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
