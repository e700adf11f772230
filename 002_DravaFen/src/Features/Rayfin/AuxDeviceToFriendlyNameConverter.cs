/*
 * WPF converter between AuxDevice and a display label; the labels match AvailableDevices in
 * AuxDevicesVM. Convert maps known Name values to labels, and anything else, null included, to "No
 * Device". ConvertBack maps a label back to a new AuxDevice.
 */
using System;
using System.Windows.Data;

namespace DravaFen.Features.Rayfin
{
    public class AuxDeviceToFriendlyNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value as AuxDevice)?.Name switch
            {
                "AquoreaMk3" => "SoldeNia LED",
                "Laser" => "SoldeNia Laser",
                "KongsbergPanTilt" => "Kongsberg Pan & Tilt",
                "NMEASensor" => "NMEA Sensor",
                "TTLNMEASensor" => "TTL + NMEA Sensor",
                "STRMultiSenseTTL" => "STR MultiSense + TTL",
                _ => "No Device",
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The returned AuxDevice carries only Name, so BaudRate and SerialStandard stay null;
            // an unknown label gives an AuxDevice with no name.
            return value?.ToString() switch
            {
                "SoldeNia LED" => new AuxDevice { Name = "AquoreaMk3" },
                "SoldeNia Laser" => new AuxDevice { Name = "Laser" },
                "Kongsberg Pan & Tilt" => new AuxDevice { Name = "KongsbergPanTilt" },
                "NMEA Sensor" => new AuxDevice { Name = "NMEASensor" },
                "TTL + NMEA Sensor" => new AuxDevice { Name = "TTLNMEASensor" },
                "STR MultiSense + TTL" => new AuxDevice { Name = "STRMultiSenseTTL" },
                _ => new AuxDevice(),
            };
        }
    }
}
