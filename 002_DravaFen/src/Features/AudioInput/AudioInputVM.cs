/*
 * View model for one external audio input. It lets the user pick a device from `Inputs`, set or
 * mute the gain, and start or stop a `FenreRiaSource` capture. Changes to gain, device and started
 * state are copied into the shared `AudioInputState`, and a 100 ms timer keeps `AudioLevel`
 * current. Only the preferred constructor supplies the source, dispatcher and state. An instance
 * built from JSON holds just its `Id` and serialised values, which `ApplySettingsAsync` later
 * copies onto a live instance.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Extensions;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Models;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace DravaFen.Features.AudioInput
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class AudioInputVM : ObservableObject, ISetting, IId
    {
        private readonly FenreRiaSource audioInput;
        private readonly AudioInputState audioInputState;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Gain starts at 100. The mute command saves it in previousGain before setting it to 0.
        /// </summary>
        private int audioGain = 100;
        private RelayCommand muteCmd;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private bool isMuted;
        private int previousGain = 100;
        private string input;
        private double audioLevel;
        /// <summary>
        /// Nullable. The setter passes a null value to the state as false.
        /// </summary>
        private bool? isStarted = false;    

        /// <summary>
        /// Not serialised. It is filled from the device list by `Refresh`, and `ApplySettingsAsync`
        /// falls back to its first entry.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<string> Inputs { get; } = [];

        /// <summary>
        /// Leaves the source, dispatcher and state null, which is why the property setters use
        /// null-conditional calls.
        /// </summary>
        [JsonConstructor]
        public AudioInputVM(int id)
        {

            Id = id;
        }

        /// <summary>
        /// Fills `Inputs` right away. It then starts a local timer that sets `AudioLevel` every 100
        /// ms on a thread-pool thread, and it reports 0 while muted.
        /// </summary>
        [PreferredConstructor]
        public AudioInputVM(FenreRiaSource audioInput, IDispatcher dispatcher, int id, AudioInputState audioInputState): this(id)
        {   
            this.audioInput = audioInput;
            this.dispatcher = dispatcher;
            this.audioInputState = audioInputState;

            Refresh();

            var t = new System.Timers.Timer(100d);
            t.Elapsed += (_, __) =>
            {
                AudioLevel = IsMuted
                ? 0
                : audioInput.GetAudioLevel();
            };
            t.Start();
        }

        public int AudioGain
        {
            get => audioGain;
            set
            {
                // `Set` returns true only when the value changed, so assigning the same gain again
                // does not touch the device or the state.
                if (Set(ref audioGain, value))
                {
                    audioInput?.SetAudioGain(value);
                    audioInputState?.Gain = value;
                }
            }
        }

        public double AudioLevel
        {
            get => audioLevel;
            set => Set(ref audioLevel, value);
        }

        [PrimaryKey]
        public int Id { get; set; }

        public string Input
        {
            get => input;
            set
            {
                if (Set(ref input, value))
                {
                    // Selects the device under the "ext_audio" key and records its name in the
                    // shared state.
                    audioInput?.SetDevice("ext_audio", value);
                    audioInputState?.DeviceName = value;
                }
            }
        }

        public bool IsMuted 
        { 
            get => isMuted; 
            private set => Set(ref isMuted, value); 
        }

        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                if(Set(ref isStarted, value))
                    audioInputState?.IsInitialized = value.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Created once on first access. It toggles the mute state. For example, with gain 80,
        /// muting stores 80 and sets the gain to 0, and unmuting sets it back to 80.
        /// </summary>
        [JsonIgnore]
        public RelayCommand MuteCmd =>
            muteCmd = muteCmd ?? new(()=>
            {
                IsMuted = !IsMuted;

                if (IsMuted)
                {
                    previousGain = AudioGain;
                    AudioGain = 0;
                }
                else
                    AudioGain = previousGain;
            }, false);

        /// <summary>
        /// Stops a running capture first. It stays stopped if the selected input name contains "no
        /// external audio" in any letter case, and otherwise calls `Start`.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd =>
            startCmd = startCmd ?? new(async ()=> 
            {
                if (isStarted.GetValueOrDefault())
                {
                    await audioInput.StopAsync();
                    IsStarted = false;
                }

                if (this.Input?.ToLower().Contains("no external audio") ?? false)
                    return;

                Start();
            }, false);

        /// <summary>
        /// Can execute only while `IsStarted` is true; a null value counts as not started.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StopCmd =>
            stopCmd = stopCmd ?? new(()=> 
            {
                Stop();
            }, 
            () => IsStarted.GetValueOrDefault(),
            false);

        /// <summary>
        /// An empty saved input falls back to the first entry of `Inputs`, which is null if the
        /// list is empty. Capture starts only if the saved model was started.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            if(clone is AudioInputVM model)
            {
                Input = string.IsNullOrEmpty(model.Input)
                    ? Inputs.FirstOrDefault()
                    : model.Input;

                AudioGain = model.AudioGain;

                if (model.IsStarted == true)
                    Start();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Queries the devices on the calling thread. The bound collection is updated through the
        /// dispatcher.
        /// </summary>
        public void Refresh()
        {
            var inputs = audioInput.GetExternalAudioInputs();

            dispatcher.Invoke(() =>
                Inputs.MakeEqualTo(inputs));
        }

        /// <summary>
        /// `async void`, so callers cannot await it or catch its exceptions. It does nothing
        /// without a selected input, sets the video device to "&lt;None&gt;", and marks the input
        /// started only after `StartAsync` completes.
        /// </summary>
        public async void Start()
        {
            if (string.IsNullOrEmpty(Input))
                return;

            audioInputState.Gain = AudioGain;

            audioInput.DeviceSet("video", "<None>", string.Empty);
            await audioInput.StartAsync();

            IsStarted = true;
        }

        /// <summary>
        /// `IsStarted` becomes false only after `StopAsync` finishes.
        /// </summary>
        public async void Stop()
        {
            await audioInput.StopAsync();

            IsStarted = false;
        }
    }
}
