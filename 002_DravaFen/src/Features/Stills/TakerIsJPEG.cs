/*
 * Binding converter that is true for the Rayfin still service and for a frame grab service whose
 * IsJpeg flag is set. ConvertBack is unsupported.
 */
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using System;
using System.Windows.Data;

namespace DravaFen.Features.Stills;

public class TakerIsJPEG : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is RayfinStillService || (value is FrameGrabService service && service.IsJpeg);

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
