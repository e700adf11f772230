/*
 * Shows the laser switch as the camera reports it. The command writes the wanted value over REST,
 * reads it back and applies the reply; ApplyStateAsync sets it from a camera state.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Shared.Dispatch;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// The laser on an aux input. The command sends the switch to the camera and shows what the
    /// camera reports back.
    /// </summary>
    public class LaserSettingsVM : ObservableObject
    {
        private readonly IDispatcher dispatcher;
        private readonly RestHelper restHelper;
        private bool laserIsOn;
        private RelayCommand<bool> toggleLaserCmd;

        public LaserSettingsVM(RestHelper restHelper, IDispatcher dispatcher)
        {
            this.restHelper = restHelper;
            this.dispatcher = dispatcher;
        }

        public bool LaserIsOn
        {
            get => laserIsOn;
            set => Set(ref laserIsOn, value);
        }

        public RelayCommand<bool> ToggleLaserCmd => toggleLaserCmd ?? (toggleLaserCmd = new RelayCommand<bool>(async e =>
        {
            await restHelper.RestGetAsync($"/laser/ison/{e}");
            var isOn = await restHelper.RestGetAsync<bool>("/laser/ison");
            // Set through the dispatcher so the change is raised on its thread, whichever thread
            // the awaits resume on; FunctionalSafety also runs this command from a data event.
            dispatcher.Invoke(() => LaserIsOn = isOn);
        }));

        public Task ApplyStateAsync(RayfinState state)
        {
            // A missing or unreadable key gives false, so the laser is then shown off.
            state.TryGetValue("laser.IsOn", out bool isOn);
            LaserIsOn = isOn;
            return Task.CompletedTask;
        }
    }
}
