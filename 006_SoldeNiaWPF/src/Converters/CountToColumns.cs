using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// The number of columns a grid of this many items takes, kept square or one wider: 1 item
    /// takes 1 column, 2 to 4 take 2, 5 to 9 take 3, more take 4.
    /// </summary>
    public class CountToColumns : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int count = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return count <= 1 ? 1 : count <= 4 ? 2 : count <= 9 ? 3 : 4;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
