using System.Globalization;
using System.Windows.Media;

namespace SymeBex.DVR.Converters
{
    public partial class RecordIsInitColorConverter
    {
        /// <summary>
        /// Values are (is recording, is initialising): red while recording, orange while starting
        /// up, otherwise grey. Values that are not bools count as false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool isRecording = values?.Length > 0 && values[0] is true;
            bool isInitializing = values?.Length > 1 && values[1] is true;
            if (isRecording)
            {
                return Brushes.Red;
            }

            return isInitializing ? Brushes.Orange : Brushes.Gray;
        }
    }
}
