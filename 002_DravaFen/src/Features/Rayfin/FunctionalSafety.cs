using System.Collections.Generic;
using System.Globalization;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Switches the LED lamp and the laser off when the camera's data reports it out of the water
    /// (a "Depth" below MinDepth metres): the lamp overheats in air and the laser must not shine
    /// at people on deck.
    /// </summary>
    public class FunctionalSafety
    {
        public const double MinDepth = 0.5;

        private readonly LaserSettingsVM laser;
        private readonly LEDSettingsVM led;

        public FunctionalSafety(RayfinDefinedDataVM definedData, LEDSettingsVM led, LaserSettingsVM laser)
        {
            this.led = led;
            this.laser = laser;
            definedData.DataChanged += DefinedData_DataChanged;
        }

        private void DefinedData_DataChanged(object? sender, IDictionary<string, string> data)
        {
            if (!data.TryGetValue("Depth", out var text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var depth) || depth >= MinDepth)
            {
                return;
            }

            if (led.LampIsOn)
            {
                led.SetLampCmd.Execute(false);
            }
            if (laser.LaserIsOn)
            {
                laser.ToggleLaserCmd.Execute(false);
            }
        }
    }
}
