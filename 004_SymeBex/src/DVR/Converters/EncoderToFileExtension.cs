/*
 * One-way converter from an Encoders value to a file extension: MPEG2 gives .mpg, MOV gives .mov,
 * any other value gives .mp4, and null falls back to .mpg. The one-argument Convert lets code call
 * it without binding arguments.
 */
using SymeBex.DVROverlay.Enums;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters
{
    public class EncoderToFileExtension : IValueConverter
    {
        public object Convert(object value) => Convert(value, null, null, null);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value != null ? (Encoders)value == Encoders.MPEG2 ? ".mpg" :
            (Encoders)value == Encoders.MOV ? ".mov" :
            ".mp4" : ".mpg";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
