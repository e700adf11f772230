/*
 * Shows the LED lamp and strobe switches as the camera reports them. Each command sends the wanted
 * value over REST and then reads it back, so the shown value is the camera's answer, not the
 * request; ApplyStateAsync sets both from a camera state.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Lamp and strobe of the LED on an aux input. A command sends the switch to the camera and
    /// shows what the camera reports back.
    /// </summary>
    public class LEDSettingsVM : ObservableObject
    {
        private readonly RestHelper restHelper;
        private bool isStrobeEnabled;
        private bool lampIsOn;
        private RelayCommand<bool> setLampCmd;
        private RelayCommand<bool> setStrobeCmd;

        public LEDSettingsVM(RestHelper restHelper)
        {
            this.restHelper = restHelper;
        }

        public bool IsStrobeEnabled
        {
            get => isStrobeEnabled;
            set => Set(ref isStrobeEnabled, value);
        }

        public bool LampIsOn
        {
            get => lampIsOn;
            set => Set(ref lampIsOn, value);
        }

        /// <summary>
        /// Built on first use and reused. Because of the read-back, a switch the camera refuses
        /// leaves LampIsOn at the camera's value; the bool goes into the path as True or False.
        /// </summary>
        public RelayCommand<bool> SetLampCmd => setLampCmd ?? (setLampCmd = new RelayCommand<bool>(async e =>
        {
            await restHelper.RestGetAsync($"/led/lamp/ison/{e}");
            LampIsOn = await restHelper.RestGetAsync<bool>("/led/lamp/ison");
        }));

        public RelayCommand<bool> SetStrobeCmd => setStrobeCmd ?? (setStrobeCmd = new RelayCommand<bool>(async e =>
        {
            await restHelper.RestGetAsync($"/led/strobe/isenabled/{e}");
            IsStrobeEnabled = await restHelper.RestGetAsync<bool>("/led/strobe/isenabled");
        }));

        public Task ApplyStateAsync(RayfinState state)
        {
            // A missing or unreadable key leaves the out value false, so that switch is then shown
            // off.
            state.TryGetValue("led.IsLEDOn", out bool isOn);
            state.TryGetValue("led.IsStrobeEnabled", out bool isStrobe);
            LampIsOn = isOn;
            IsStrobeEnabled = isStrobe;
            return Task.CompletedTask;
        }
    }
}
