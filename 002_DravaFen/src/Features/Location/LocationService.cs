/*
 * Listens for parsed data dictionaries and turns NMEA-style latitude and longitude strings into
 * signed decimal degrees. It accepts at most one reading per minute and keeps the last ten in a
 * queue. It also publishes the newest reading as a text property set on the dispatcher.
 */
using System.Globalization;

using GalaSoft.MvvmLight;

using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.DefinedData;

namespace DravaFen.Features.Location;

public class LocationService : ObservableObject
{
    private const int MaxLocations = 10;
    private const int MinutesBetweenEntries = 1;

    private readonly IDispatcher dispatcher;

    private string location;
    /// <summary>
    /// Starting at MinValue makes the first event always pass the one-minute throttle.
    /// </summary>
    private DateTime lastEntry = DateTime.MinValue;

    public LocationService(IDataDefinitionParsingService exifParsingService, IDispatcher dispatcher)
    {
        exifParsingService.DataDefined += ExifParsingService_DataDefined;
        this.dispatcher = dispatcher;
    }

    public string Location
    {
        get => location;
        private set => Set(ref location, value);
    }

    public Queue<Tuple<double, double>> Locations { get; } = [];

    /// <summary>
    /// Example: "4807.038" with "N" gives 48 + 7.038 / 60 = 48.1173. "01131.000" with "W" gives
    /// -(11 + 31 / 60) = -11.516667. Any hemisphere other than N or S is read with three degree
    /// digits.
    /// </summary>
    public static double NmeaToDecimalDegrees(string nmeaValue, string hemisphere)
    {
        if (string.IsNullOrWhiteSpace(nmeaValue) || string.IsNullOrWhiteSpace(hemisphere))
        {
            throw new ArgumentException("Invalid NMEA input.");
        }

        // Degrees are the first two digits for Latitude, three for Longitude
        int degreeDigits = hemisphere is "N" or "S" ? 2 : 3;

        // Parse degrees and minutes
        double degrees = double.Parse(nmeaValue[..degreeDigits], CultureInfo.InvariantCulture);
        double minutes = double.Parse(nmeaValue[degreeDigits..], CultureInfo.InvariantCulture);

        // Convert to decimal degrees
        double decimalDegrees = degrees + (minutes / 60);

        // Adjust for S (South) and W (West) hemispheres
        if (hemisphere is "S" or "W")
        {
            decimalDegrees *= -1;
        }

        return decimalDegrees;
    }

    private void ExifParsingService_DataDefined(object sender, Dictionary<string, string> e)
    {
        // Events inside the minute are dropped. They are not queued for later.
        if ((DateTime.Now - lastEntry).TotalMinutes < MinutesBetweenEntries)
        {
            return;
        }

        if (!e.ContainsKey("Latitude") ||
            !e.ContainsKey("Longitude") ||
            !e.ContainsKey("LatitudeRef") ||
            !e.ContainsKey("LongitudeRef"))
        {
            return;
        }

        // A malformed value throws out of the handler before lastEntry changes, so the next event
        // is tried again.
        double lat = NmeaToDecimalDegrees(e["Latitude"], e["LatitudeRef"]);
        double lon = NmeaToDecimalDegrees(e["Longitude"], e["LongitudeRef"]);

        // Drops the oldest entry before adding, which holds the count at ten.
        if (Locations.Count >= MaxLocations)
        {
            Locations.Dequeue();
        }

        lastEntry = DateTime.Now;
        // Location is raised on the dispatcher because it is bound to the UI. The queue is filled
        // on the calling thread.
        dispatcher.Invoke(() => Location = $"{lat:F6}, {lon:F6}");
        Locations.Enqueue(new Tuple<double, double>(lat, lon));
    }
}
