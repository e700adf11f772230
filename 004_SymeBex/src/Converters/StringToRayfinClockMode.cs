using SymeBex.Enums;
using SymeBex.Services.Interfaces;

namespace SymeBex.Converters
{
    /// <summary>
    /// "ntp", "NTP" or "1" give NTP; "manual" or "0" give Manual; anything else throws.
    /// </summary>
    public class StringToRayfinClockMode : IStringConverter
    {
        public object Convert(string value)
        {
            if (Enum.TryParse(value?.Trim(), true, out RayfinClockMode mode) && Enum.IsDefined(mode))
            {
                return mode;
            }

            throw new FormatException($"'{value}' is not a clock mode.");
        }
    }
}
