/*
 * Two-way converter between a path string and DirectoryInfo. Convert wraps value.ToString()
 * without checking that the directory exists, and ConvertBack returns the absolute FullName.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace SymeBex.DVR.Converters
{
    public class StringToDirectoryInfoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new DirectoryInfo(value.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((DirectoryInfo)value).FullName;
        }
    }
}
