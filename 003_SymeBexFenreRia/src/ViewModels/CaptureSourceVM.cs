/*
 * A view model for one screen-capture or window-capture channel that holds its settings, builds a
 * summary text and drives a FenreRia source. The JSON constructor sets only Id. The preferred
 * constructor connects the source, dispatcher, window grabber, logger and audio state.
 * ApplySettings copies a saved instance's values onto a live one, picks the matching window and
 * may start capture. StartAsync stops any running capture, turns friendly device names into
 * platform device names, sets the window handle, channel name and audio, and then starts the
 * source. The source's IsStartedChanged updates IsStarted, and gain changes reach the source only
 * while capture is running.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Core.Logging;
using SoldeNia.Core.Models;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Forms;
using Media = Medialooks.MPlatform;

namespace SymeBex.FenreRia.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class CaptureSourceVM : ObservableObject, IPreviewInputVM, ISetting, IId
    {
        /// <summary>
        /// StartAsync replaces the friendly name "Screen Capture" with this device name, and
        /// "Window Capture" with windowCapture below.
        /// </summary>
        private const string screenCapture = "Medialooks DXGI/DX11 ScreenCapture";
        private const string windowCapture = "Medialooks Windows Graphics Capture";
        private readonly IReadOnlyAudioInputState audioInputState;
        private readonly IDispatcher dispatcher;
        private readonly FenreRiaSource livesource;
        private readonly ILogger logger;
        private readonly IWindowGrabber windowGrabber;
        /// <summary>
        /// This value starts as false and later follows the source's IsStartedChanged events
        /// through the IsStarted setter.
        /// </summary>
        private bool? isStarted = false;
        private bool loadByWindowName;
        private int monitor;
        private RelayCommand? refreshWindowsCmd;
        private WindowDescription? selectedWindow;
        private RelayCommand? startCmd;
        private RelayCommand? stopCmd;
        private string? summary;
        private string? videoDevice;

        public event EventHandler<bool?>? IsStartedChanged;

        [JsonIgnore]
        public ObservableCollection<string> VideoDevices { get; } = new ObservableCollection<string>();

        [JsonIgnore]
        public ObservableCollection<WindowDescription> Windows { get; } = new ObservableCollection<WindowDescription>();

        /// <summary>
        /// Used for deserialization. The source, dispatcher, grabber, logger and audio state fields
        /// all stay unset, so an instance built this way holds only plain setting values.
        /// </summary>
        [JsonConstructor]
        public CaptureSourceVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public CaptureSourceVM(int id, FenreRiaSource livesource, IDispatcher dispatcher, IWindowGrabber windowGrabber, ILogger logger, IReadOnlyAudioInputState audioInputState)
            : this(id)
        {
            this.livesource = livesource;
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.windowGrabber = windowGrabber;
            this.logger = logger;
            this.audioInputState = audioInputState;

            // This handler passes gain changes to the source only while capture is running; at
            // start, StartAsync applies the gain that is current then.
            this.audioInputState.GainChanged += AudioInputState_GainChanged;

            // TryFindResource returns null if the key is missing, and the as cast gives null for
            // any resource that is not a PathGeometry, so Icon can be null.
            Icon = System.Windows.Application.Current.TryFindResource("Display") as System.Windows.Media.PathGeometry;

            // Copies the source's started state into IsStarted, which then raises this instance's
            // own IsStartedChanged.
            livesource.IsStartedChanged += (_, e) =>
            {
                IsStarted = e;
            };

            // Rebuilds Summary after any other property changes; without the Summary check,
            // setting Summary would start the handler again. For example, "Screen Capture" with
            // Monitor 1 gives "Type: Screen Capture\nMonitor: 1". "Window Capture" with no
            // selected window also takes the Monitor branch.
            this.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(Summary))
                {
                    string txt = $"Type: {VideoDevice}";

                    if (VideoDevice == "Window Capture" && SelectedWindow != null)
                    {
                        txt += $"\nWindow: {SelectedWindow?.Name ?? string.Empty}";
                        txt += $"\nBy Window Name: {LoadByWindowName}";
                    }
                    else
                    {
                        txt += $"\nMonitor: {Monitor}";
                    }

                    Summary = txt;
                }
            };

            VideoDevices.AddRange(GetCaptureDevices());
        }

        [JsonIgnore]
        public System.Windows.Media.PathGeometry? Icon { get; }

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// ToString always returns "Screen Capture", so InputType does not change with VideoDevice.
        /// </summary>
        [JsonIgnore]
        public string InputType => ToString()!;

        public bool? IsStarted
        {
            get { return isStarted; }
            set
            {
                if (Set(ref isStarted, value))
                    IsStartedChanged?.Invoke(this, value);
            }
        }

        public bool LoadByWindowName
        {
            get { return loadByWindowName; }
            set { Set(ref loadByWindowName, value); }
        }

        public int Monitor
        {
            get { return monitor; }
            set { Set(ref monitor, value); }
        }

        /// <summary>
        /// Gives one index for each connected screen; with two screens it yields 0 and 1.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<int> Monitors => Enumerable.Range(0, Screen.AllScreens.Length);

        [JsonIgnore]
        public RelayCommand RefreshWindowsCmd => refreshWindowsCmd ?? (refreshWindowsCmd = new RelayCommand(RefreshWindows));

        public WindowDescription? SelectedWindow
        {
            get { return selectedWindow; }
            set { Set(ref selectedWindow, value); }
        }

        /// <summary>
        /// Created on first access. CanExecute needs a selected window for "Window Capture" and,
        /// for any other device, only a non-null VideoDevice.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(Start, () => VideoDevice == "Window Capture" ? SelectedWindow != null : VideoDevice != null));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await StopAsync().ConfigureAwait(false)));

        public string? Summary
        {
            get { return summary; }
            private set { Set(ref summary, value); }
        }

        public string? VideoDevice
        {
            get { return videoDevice; }
            set
            {
                // Only a real change to "Window Capture" reloads the window list; setting the same
                // value again does nothing.
                if (Set(ref videoDevice, value))
                {
                    if (VideoDevice == "Window Capture")
                    {
                        RefreshWindows();
                    }
                }
            }
        }

        [RemoteCommand("", false, false, false)]
        [Alias("StartVideoInput")]
        public async Task StartAsync()
        {
            // A second start while capture is running first stops it, so the new settings are
            // applied to a source that is not running.
            if (IsStarted.GetValueOrDefault())
                await StopAsync().ConfigureAwait(false);

            string? device = VideoDevice;

            if (device == "Screen Capture")
                device = screenCapture;

            if (device == "Window Capture")
                device = windowCapture;

            await logger.LogAsync($"Setting : {device}");

            try
            {
                // "Video".ToLower() gives "video". Any exception from DeviceSet is caught and
                // dropped, and the steps below run anyway.
                livesource.DeviceSet("Video".ToLower(), device!, string.Empty);
            }
            catch
            {
            }

            // This checks the friendly VideoDevice, not the mapped device string, because device
            // was changed above.
            if (VideoDevice == "Window Capture" && SelectedWindow != null)
            {
                await logger.LogAsync($"Setting handle: {SelectedWindow.WindowHandle}");
                livesource.PropsSet("device::capture.follow_window_by_handle", SelectedWindow.WindowHandle);
            }

            await logger.LogAsync($"Starting: {device}");
            // The name comes from Id; for example, Id 3 gives "Channel3".
            livesource.ObjectNameSet($"Channel{Id}");

            // Audio is set only after the audio state has been initialized, using that state's
            // current device name and gain.
            if (audioInputState.IsInitialized)
            {
                livesource.SetAudioDevice(audioInputState.DeviceName, audioInputState.Gain);
            }

            await livesource.StartAsync().ConfigureAwait(false);
        }

        [RemoteCommand("", false, false, false)]
        public async Task StopAsync()
        {
            await livesource.StopAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// VideoDevice is set first, and for "Window Capture" that starts RefreshWindows. Because
        /// RefreshWindows fills Windows later through the dispatcher, a fresh list is fetched here
        /// straight from the grabber instead.
        /// </summary>
        public async Task ApplySettings(CaptureSourceVM item)
        {
            VideoDevice = item.VideoDevice;
            Monitor = item.Monitor;
            LoadByWindowName = item.LoadByWindowName;

            IEnumerable<WindowDescription> windows = Windows;
            if (VideoDevice == "Window Capture" && windowGrabber != null)
                windows = (await windowGrabber.GetWindowsAsync()).Select(w => new WindowDescription(w.Value, w.Key.ToString())).ToList();

            // With LoadByWindowName, the first window whose name matches the saved name is chosen,
            // or null if none matches. Otherwise the saved window is kept only if the current list
            // contains it, as judged by WindowDescription equality.
            if (LoadByWindowName)
            {
                SelectedWindow = windows.FirstOrDefault(w => w.Name == item.SelectedWindow?.Name);
            }
            else
            {
                if (item.SelectedWindow != null && windows.Contains(item.SelectedWindow))
                    SelectedWindow = item.SelectedWindow;
            }

            // For window capture with no matching window, the method returns early and does not
            // start, even if the saved instance was running.
            if (!string.IsNullOrEmpty(VideoDevice) && VideoDevice == "Window Capture" && SelectedWindow == null)
                return;

            if (item.IsStarted.GetValueOrDefault())
                await StartAsync();
        }

        /// <summary>
        /// The cast throws InvalidCastException if clone is not a CaptureSourceVM.
        /// </summary>
        public Task ApplySettingsAsync(object clone) => ApplySettings((CaptureSourceVM)clone);

        public void RefreshWindows()
        {
            if (windowGrabber == null)
                return;

            // The window list is fetched and written to Windows inside the dispatcher call. Each
            // entry's Value and its Key as text make one WindowDescription.
            dispatcher.Invoke(async () =>
            {
                IEnumerable<WindowDescription> captureWindows = (await windowGrabber.GetWindowsAsync()).Select(w => new WindowDescription(w.Value, w.Key.ToString()));
                Windows.MakeEqualTo(captureWindows);
            });
        }

        /// <summary>
        /// Gain changes that arrive while capture is stopped or before the audio state is
        /// initialized are not sent to the source.
        /// </summary>
        private void AudioInputState_GainChanged(object? sender, int e)
        {
            if (IsStarted.GetValueOrDefault())
            {
                if (audioInputState.IsInitialized)
                {
                    livesource.SetAudioGain(e);
                }
            }
        }

        /// <summary>
        /// Lets StartCmd, which takes a parameterless action, run StartAsync.
        /// </summary>
        public async void Start()
        {
            await StartAsync().ConfigureAwait(false);
        }

        public override string? ToString()
        {
            return "Screen Capture";
        }

        /// <summary>
        /// These are the two friendly names that StartAsync and the command checks compare against.
        /// </summary>
        private IEnumerable<string> GetCaptureDevices()
        {
            yield return "Screen Capture";
            yield return "Window Capture";
        }
    }
}
