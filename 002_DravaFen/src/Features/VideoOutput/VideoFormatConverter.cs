/*
 * Turns eMVideoFormat values into display text and back: Convert drops everything up to the first
 * underscore and shows Custom as Auto, and ConvertBack maps Auto to Custom and adds the eMVF_
 * prefix before parsing.
 */
using MPLATFORMLib;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DravaFen.Features.VideoOutput
{
    class VideoFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For eMVF_Custom the remaining text is Custom, shown as Auto; a name with no
            // underscore gives IndexOf -1, so the whole string is kept.
            string substr = value.ToString().Substring(value.ToString().IndexOf("_") + 1);
            if (substr == "Custom") return "Auto";
            return substr;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.ToString() == "Auto") value = "Custom";
            // Enum.Parse throws on a name with no matching member, so only text produced by
            // Convert round-trips.
            return Enum.Parse<eMVideoFormat>("eMVF_" + value);
        }
    }
}
