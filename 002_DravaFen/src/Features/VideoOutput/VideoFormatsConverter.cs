/*
 * Maps a sequence of eMVideoFormat values to display strings by running VideoFormatConverter on
 * each one; the result is a lazy query, evaluated each time it is enumerated.
 */
using MPLATFORMLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace DravaFen.Features.VideoOutput
{
    class VideoFormatsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((IEnumerable<eMVideoFormat>)value).Select(f => new VideoFormatConverter().Convert(f, null,null,null));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: any binding that writes a value back gets NotSupportedException.
            throw new NotSupportedException();
        }
    }

}
