/*
 * Chooses an encoder from the last character of the value's string form: a trailing 1 gives H264
 * and any other digit gives H263, while a non-digit last character makes Convert.ToInt32 throw.
 */
using SymeBex.DVROverlay.Enums;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters
{
    public class IDToMpeg4Encoder : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ((System.Convert.ToInt32(value.ToString().Substring(value.ToString().Length - 1)) == 1) ? Encoders.H264 : Encoders.H263);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
