/*
 * Multi-value converter meant for one-way bindings: ConvertBack throws NotSupportedException for
 * any input.
 */
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters
{
    public partial class RecordIsInitColorConverter : IMultiValueConverter
    {
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
