using System.Globalization;
using SymeBex.Services.Interfaces;

namespace SymeBex.Converters
{
    /// <summary>
    /// A whole number is read as milliseconds since the Unix epoch in UTC and given back as local
    /// time (the camera's own format); other text is parsed as a date in the invariant culture.
    /// </summary>
    public class StringToDateTime : IStringConverter
    {
        public object Convert(string value)
        {
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
            }

            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
