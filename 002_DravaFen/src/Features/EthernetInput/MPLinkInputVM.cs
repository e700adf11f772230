/*
 * Wraps an MPLink media player as a bindable network-camera input. Addresses typed by the user or
 * restored from settings become an RTSP URL, and InitializeVideoAsync then starts the player on a
 * worker task with retries. The player's IsStartedChanged, Connected and Disconnected events are
 * mirrored into IsStarted and HasVideo. While running, a 500 ms timer polls player properties into
 * Stats and FullStats. A PropertyChanged handler keeps the Parameters option string and the
 * decoder, transport and low-latency settings in step through SetParameters, and rebuilds Summary
 * on any other change.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using Size = System.Drawing.Size;
using TimeSpan = System.TimeSpan;
using Timer = System.Timers.Timer;

namespace DravaFen.Features.EthernetInput
{
    [Obfuscation(Exclude = true)]
    public class MPLinkInputVM: ObservableObject, ISetting, IId, IPreviewInputVM
    {

        /// <summary>
        /// Number of start attempts InitializeVideoAsync makes; values below 1 are treated as 1.
        /// </summary>
        public int MaxRetries { get; set; } = 1;
        protected readonly IDialogService dialog;
        private readonly IReadOnlyAudioInputState audioInputState;
        private readonly IDispatcher dispatcher;
        private readonly ILogger logger;
        /// <summary>
        /// Polls player statistics every 500 ms; it is started and stopped only by
        /// FileClass_IsStartedChanged as the player starts or stops.
        /// </summary>
        private readonly Timer statsTimer = new Timer
        {
            Interval = TimeSpan.FromMilliseconds(500)
                .TotalMilliseconds
        };
        /// <summary>
        /// Stays null when the id-only constructor is used, so starting, stopping and the
        /// statistics timer need the full constructor.
        /// </summary>
        private readonly MPLink mpLink;
        public bool AdvancedMode
        {
            get => advancedMode;
            set => Set(ref advancedMode , value);
        }
        private bool advancedMode;
        private RelayCommand autoDetectConnectCmd;

        [JsonIgnore]
        public RelayCommand AutoDetectConnectCmd
        {
            get
            {
                // Connects with whatever IPAddress or RTSPAddress is already set; enabled only
                // while IsStarted is exactly false, so it is also disabled during the null
                // "connecting" state.
                return autoDetectConnectCmd ?? (autoDetectConnectCmd = new RelayCommand(async () => 
                    await StartAsync().ConfigureAwait(false), () => IsStarted == false));
            }
        }

        [JsonIgnore]
        public float Buffer
        {
            get => buffer;
            private set => Set(ref buffer , value);
        }
        private float buffer;
        public string CameraName
        {
            get => cameraName;
            set => Set(ref cameraName , value);
        }
        private string cameraName;
        private RelayCommand connectCmd;

        [JsonIgnore]
        public RelayCommand ConnectCmd
        {
            get
            {
                // Runs the address check in StartAsync(string) on UserEnteredAddress before
                // connecting.
                return connectCmd ?? (connectCmd = new RelayCommand(async () => 
                    await StartAsync(UserEnteredAddress).ConfigureAwait(false), () => IsStarted == false));
            }
        }
        [JsonIgnore]
        public System.Collections.Generic.IEnumerable<string> Decoders { get; }
        private RelayCommand disconnectCmd;

        [JsonIgnore]
        public RelayCommand DisconnectCmd
        {
            get
            {
                // Enabled only when IsStarted is true, so a connection attempt in progress
                // (IsStarted null) cannot be stopped through this command.
                return disconnectCmd ?? (disconnectCmd = new RelayCommand(async () =>
                    await StopAsync().ConfigureAwait(false), () => IsStarted == true));
            }
        }

        [JsonIgnore]
        public System.Collections.Generic.IEnumerable<string> Framerates { get; }
        public string FullStats
        {
            get => fullStats;
            private set => Set(ref fullStats , value);
        }
        private string fullStats;
        /// <summary>
        /// Raises HasVideoChanged only when the value actually changes, since Set returns false for
        /// an equal value.
        /// </summary>
        public bool HasVideo
        {
            get => hasVideo;
            private set
            {
                if (Set(ref hasVideo , value))
                {
                    HasVideoChanged?.Invoke(this , value);
                }
            }
        }
        private bool hasVideo;

        [JsonIgnore]
        public PathGeometry Icon { get; protected set; }
        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public string InputType => ToString();
        public string IPAddress
        {
            get => ipAddress;
            set => Set(ref ipAddress , value);
        }
        private string ipAddress;
        public bool IsLowLatencyMode
        {
            get => isLowLatencyMode;
            set => Set(ref isLowLatencyMode , value);
        }
        private bool isLowLatencyMode = true;
        /// <summary>
        /// Three states: false is stopped, null is a connection attempt in progress, true is
        /// running. IsStartedChanged fires only on a real change.
        /// </summary>
        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                if (Set(ref isStarted , value))
                {
                    IsStartedChanged?.Invoke(this , value);
                }
            }
        }
        private bool? isStarted = false;
        public string Parameters
        {
            get => parameters;
            set => Set(ref parameters , value);
        }
        /// <summary>
        /// Space-separated key=value options passed to MPLink when it starts; SetParameters either
        /// builds this string from the UI properties or reads those properties back from it.
        /// </summary>
        private string parameters = string.Empty;
        public eMFCC PixelFormat
        {
            get => pixelFormat;
            set => Set(ref pixelFormat , value);
        }
        private eMFCC pixelFormat = eMFCC.eMFCC_YV12;

        [JsonIgnore]
        public System.Collections.Generic.Dictionary<eMFCC , string> PixelFormats { get; }

        /// <summary>
        /// Most recent first, capped at five entries by AddRecentAddress.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> RecentAddresses { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        public string Resolution
        {
            get => resolution;
            private set => Set(ref resolution , value);
        }
        private string resolution;
        public string RTSPAddress
        {
            get => rtspAddress;
            set => Set(ref rtspAddress , value);
        }
        private string rtspAddress;
        public string SelectedDecoder
        {
            get => selectedDecoder;
            set => Set(ref selectedDecoder , value);
        }
        private string selectedDecoder = "Nvidia";
        public string SelectedFramerate
        {
            get => selectedFramerate;
            set => Set(ref selectedFramerate , value);
        }
        private string selectedFramerate = "Auto";

        [JsonIgnore]
        public System.Collections.Generic.KeyValuePair<string , Size> SelectedResolution
        {
            get => selectedResolution;
            set => Set(ref selectedResolution , value);
        }
        private System.Collections.Generic.KeyValuePair<string , Size> selectedResolution;
        /// <summary>
        /// Sets only Id; every dependency stays null.
        /// </summary>
        [JsonConstructor]
        public MPLinkInputVM(int id)
        {
            Id = id;
        }
        /// <summary>
        /// dialog and logger are checked for null, while mpLink and audioInputState are used
        /// directly and so must be non-null. Event wiring happens before the later property
        /// assignments, so those assignments already pass through the PropertyChanged handler.
        /// </summary>
        [PreferredConstructor]
        public MPLinkInputVM(int id,
            SymeBex.FenreRia.Models.MPLink mpLink ,
            IDialogService dialog ,
            ILogger logger ,
            IDispatcher dispatcher,
            IReadOnlyAudioInputState audioInputState)
            : this(id)
        {
            this.mpLink = mpLink;
            this.dialog = dialog ?? throw new System.ArgumentNullException(nameof(dialog));
            this.logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            this.dispatcher = dispatcher;
            this.audioInputState = audioInputState;
            audioInputState.GainChanged += AudioInputState_GainChanged;
            var color = new CoMColorsClass();
            // Adds a colour plugin to the player at index 0 before any stream is started.
            mpLink.PluginsAdd(color , 0);
            mpLink.IsStartedChanged += FileClass_IsStartedChanged;
            mpLink.Connected += (_, _) =>
            { HasVideo = true; };
            mpLink.Disconnected += (_, _) => 
            { HasVideo = false; };
            PropertyChanged += EthernetInputVM_PropertyChanged;
            statsTimer.Elapsed += StatsTimer_Elapsed;
            Icon = System.Windows.Application.Current.TryFindResource("Network") as PathGeometry;
            ResSizes.Add("640x480" , new Size(640 , 480));
            ResSizes.Add("720x480" , new Size(720 , 480));
            ResSizes.Add("1280x720" , new Size(1280 , 720));
            ResSizes.Add("1920x1080" , new Size(1920 , 1080));
            ResSizes.Add("3840x2160" , new Size(3840 , 2160));
            // The decoder list comes from the player, and the first entry replaces the "Nvidia"
            // default; if the list is empty SelectedDecoder becomes null.
            Decoders = mpLink.GetFilteredDecoders();
            SelectedDecoder = Decoders.FirstOrDefault();
            Framerates = new string[]
            {
                "Default" , "60" , "59.94" , "50" , "30" , "29.97" , "25"
            };
            PixelFormats = new System.Collections.Generic.Dictionary<eMFCC , string>
            {
                { eMFCC.eMFCC_Default , "Default" } ,
                { eMFCC.eMFCC_YV12 , "YV12" } ,
                { eMFCC.eMFCC_UYVY , "UYVY" } ,
                { eMFCC.eMFCC_YUY2 , "YUY2" } ,
                { eMFCC.eMFCC_HDYC , "HDYC" } ,
                { eMFCC.eMFCC_ARGB32 , "ARGB32" }
            };

            SelectedFramerate = Framerates.First();
            // Runs last so that Parameters reflects the defaults chosen above, for example
            // "network.low_delay=true decoder.nvidia=true decoder.quicksync=false" when the first
            // decoder contains "Nvidia".
            SetParameters();
        }

        [JsonIgnore]
        public System.Collections.Generic.Dictionary<string , Size> ResSizes { get; } = new System.Collections.Generic.Dictionary<string , Size>();
        private RelayCommand stopCmd;

        [JsonIgnore]
        public RelayCommand StopCmd
        {
            get
            {
                // Same action and enable rule as DisconnectCmd.
                return stopCmd ?? (stopCmd = new RelayCommand(async () => await StopAsync().ConfigureAwait(false)
                    , () => IsStarted == true));
            }
        }
        public string Stats
        {
            get => stats;
            private set => Set(ref stats , value);
        }
        private string stats;
        public string Summary
        {
            get => summary;
            private set => Set(ref summary, value);
        }
        private string summary;
        public string Transport
        {
            get => transport;
            set => Set(ref transport , value);
        }
        private string transport = "Default";
        public string UserEnteredAddress
        {
            get => userEnteredAddress;
            set => Set(ref userEnteredAddress , value);
        }
        private string userEnteredAddress;
        private string videoCodec;
        public event EventHandler<bool> HasVideoChanged;
        public event EventHandler<bool?> IsStartedChanged;

        /// <summary>
        /// The argument must be an MPLinkInputVM; any other type throws InvalidCastException.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            return ApplySettingsAsync((MPLinkInputVM)clone);
        }
        /// <summary>
        /// Sorts the input into IPAddress or RTSPAddress and clears the other field, so the
        /// parameterless StartAsync sees only one of them.
        /// </summary>
        public virtual async Task StartAsync(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                dialog.Show("Please enter a valid address." , "SoldeNia" , MessageBoxButton.OK);
                return;
            }
            // An IPv4 address is stored in its normalised form from IPAddress.ToString.
            if (IsValidIPv4Address(address, out var ip))
            {
                IPAddress = ip.ToString();
                RTSPAddress = string.Empty;
            }
            else if (Uri.TryCreate(address , UriKind.RelativeOrAbsolute , out _))
            {
                // UriKind.RelativeOrAbsolute also accepts relative forms, so this branch takes
                // more than full URLs.
                RTSPAddress = address;
                IPAddress = string.Empty;
            }
            else
            {
                dialog.Show("Please enter a valid address." , "SoldeNia" , MessageBoxButton.OK);
                return;
            }
            // Runs after the fields are set, so any other stored address has already been cleared.
            await StartAsync();
        }
        /// <summary>
        /// RTSPAddress takes precedence over IPAddress; an IP-only entry is turned into a fixed
        /// RTSP URL.
        /// </summary>
        public async Task StartAsync()
        {
            if (string.IsNullOrEmpty(IPAddress) && string.IsNullOrEmpty(RTSPAddress))
            {
                dialog.Show("No valid address was specified." , "SoldeNia" , MessageBoxButton.OK);
                return;
            }
            if (!string.IsNullOrEmpty(RTSPAddress) && Uri.TryCreate(RTSPAddress , UriKind.RelativeOrAbsolute , out _))
            {
                if(RTSPAddress.Contains("://"))
                {
                    string protocol = RTSPAddress.Substring(0 , RTSPAddress.IndexOf("://")) + "://";
                    RTSPAddress = RTSPAddress.Replace(protocol , protocol.ToLower());
                }
                await InitializeVideoAsync();
            }
            else if(!string.IsNullOrEmpty(IPAddress) && IsValidIPv4Address(IPAddress , out var ip))
            {
                RTSPAddress = $"rtsp://{ip}:5540/ch0";
                await InitializeVideoAsync();
            }
            else
            {
                dialog.Show("Please enter a valid address." , "SoldeNia" , MessageBoxButton.OK);
                return;
            }
        }
        /// <summary>
        /// IsStarted is cleared before the player stops, so the commands switch state at once; the
        /// player's own IsStartedChanged then confirms it through FileClass_IsStartedChanged.
        /// </summary>
        public async Task StopAsync()
        {
            IsStarted = false;
            if (mpLink.IsStarted == true)
            {
                await mpLink.StopAsync();
            }
        }
        public override string ToString()
        {
            return "IP Camera";
        }
        protected bool IsValidIPv4Address(string address, out System.Net.IPAddress ip)
        {
            if (!System.Net.IPAddress.TryParse(address , out ip))
            {
                return false;
            }
            const string validOctet = @"(25[0-5]|(2[0-4]|1\d|[1-9]|)\d)";
            // Builds a pattern of four octet groups, each followed by an optional dot and a word
            // boundary; it is not anchored, so a match anywhere in the string is enough.
            var regex = $@"({validOctet}\.?\b){{4}}";
            var match = Regex.Match(address , regex);
            return match.Success;
        }
        /// <summary>
        /// Looks for the preset whose size formats to the same "WxH" text. An unlisted size such as
        /// "1024x768" yields the default pair with a null key and an empty Size.
        /// </summary>
        protected void SelectResolution(string resolution)
        {
            SelectedResolution = ResSizes.FirstOrDefault(p => $"{p.Value.Width}x{p.Value.Height}" == resolution);
        }
        /// <summary>
        /// Moves a repeated address to the front rather than duplicating it. Inserting a sixth
        /// entry drops the oldest; for example [a,b,c,d,e] plus f becomes [f,a,b,c,d].
        /// </summary>
        private void AddRecentAddress(string address)
        {
            if (RecentAddresses.Contains(address))
            {
                RecentAddresses.Remove(address);
            }
            RecentAddresses.Insert(0 , address);
            if(RecentAddresses.Count > 5)
            {
                RecentAddresses.RemoveAt(5);
            }
            UserEnteredAddress = address;
        }
        /// <summary>
        /// Parameters is assigned before SelectedDecoder and IsLowLatencyMode, so when those
        /// assignments change a value, the SetParameters call they trigger works on the copied
        /// string. A null SelectedDecoder keeps the current one.
        /// </summary>
        private async Task ApplySettingsAsync(MPLinkInputVM mpLinkInputVM)
        {
            RTSPAddress = mpLinkInputVM.RTSPAddress;
            IPAddress = mpLinkInputVM.IPAddress;
            Transport = mpLinkInputVM.Transport;
            Parameters = mpLinkInputVM.Parameters;
            CameraName = mpLinkInputVM.CameraName;
            SelectedDecoder = mpLinkInputVM.SelectedDecoder ?? SelectedDecoder;
            SelectedFramerate = mpLinkInputVM.SelectedFramerate;
            PixelFormat = mpLinkInputVM.PixelFormat;
            IsLowLatencyMode = mpLinkInputVM.IsLowLatencyMode;
            // Appends to the existing list without clearing it or applying the five-entry cap.
            foreach (var item in mpLinkInputVM.RecentAddresses)
            {
                RecentAddresses.Add(item);
            }
            // Reconnects only when the source was fully started, not when it was in the null
            // connecting state.
            if (mpLinkInputVM.IsStarted == true)
            {
                await StartAsync();
            }
            // Set after the start attempt, so it shows the address the player reported if the
            // connection came up.
            UserEnteredAddress = RTSPAddress;
        }
        /// <summary>
        /// Forwards gain only while a stream runs and the audio input is initialized; other changes
        /// are dropped, and the device and gain are applied again at the next start.
        /// </summary>
        private void AudioInputState_GainChanged(object sender , int e)
        {
            if (IsStarted == true && audioInputState.IsInitialized)
            {
                mpLink.SetAudioGain(e);
            }
        }
        /// <summary>
        /// Summary changes are ignored, which stops rebuilding Summary from re-entering this
        /// handler. The three settings that affect options rebuild Parameters instead; that in turn
        /// raises a Parameters change, which rebuilds Summary here. Any other property, including
        /// Stats every 500 ms, rebuilds Summary.
        /// </summary>
        private void EthernetInputVM_PropertyChanged(object sender , PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Summary))
                return;
            else if (e.PropertyName == nameof(IsLowLatencyMode) ||
                e.PropertyName == nameof(SelectedDecoder) ||
                e.PropertyName == nameof(Transport))
            {
                SetParameters();
                return;
            }
            // The camera line appears only when CameraName is set; the other lines always appear,
            // even with empty values.
            string summaryString = !string.IsNullOrEmpty(CameraName) ? $"Camera Id: {CameraName}" : string.Empty;
            summaryString += $"\nAddress: {RTSPAddress}";
            summaryString += $"\nTransport: {Transport}";
            summaryString += $"\nFramerate: {SelectedFramerate}";
            summaryString += $"\nDecoder: {SelectedDecoder}";
            summaryString += $"\nParameters: {Parameters}";
            Summary = summaryString;
        }
        /// <summary>
        /// Mirrors the player's state into IsStarted, which also ends the null connecting state set
        /// by InitializeVideoAsync.
        /// </summary>
        private void FileClass_IsStartedChanged(object sender , bool? e)
        {
            IsStarted = e;
            if (IsStarted == true)
            {
                // Reads the actual stream size and selects the matching preset, if there is one.
                var size = mpLink.GetResolution();
                Resolution = $"{size.Width}x{size.Height}";
                SelectResolution(Resolution);
            }
            // Both false and null count as not running: video is cleared and polling stops.
            if (IsStarted != true)
            {
                HasVideo = false;
                statsTimer.Stop();
                return;
            }

            _ = mpLink.PropsGet("file::info::video.0::codec_name");
            statsTimer.Start();
            HasVideo = true;
            // Replaces RTSPAddress with the address the player reports it opened.
            RTSPAddress = mpLink.GetAddress();
        }
        /// <summary>
        /// Runs the connection: record the address, adjust the decoder for HEVC, mark IsStarted
        /// null, try the player up to the retry count on a worker task, then publish the result and
        /// show a dialog on failure.
        /// </summary>
        private async Task InitializeVideoAsync()
        {
            await logger.LogAsync($"Starting {RTSPAddress}");
            // Marshalled through the dispatcher so that RecentAddresses and UserEnteredAddress
            // change on the dispatcher's thread.
            dispatcher.Invoke(() => AddRecentAddress(RTSPAddress));
            // Queried before the stream starts; a null codec skips the HEVC check.
            string codec = mpLink.PropsGet("file::info::video.0::codec");
            const string hevc = "hevc";
            string codecLower = codec?.ToLower();
            if (codecLower == hevc)
            {
                // H265 streams force a switch to the first decoder without "H264 only" in its
                // name, and the switch is logged.
                if (SelectedDecoder == "Nvidia (H264 only)" ||
                    SelectedDecoder == "QuickSync (H264 only)")
                {
                    EventLogService.WriteEntry(
                        nameof(MPLinkInputVM),
                        nameof(StartAsync),
                        "You attempted to open an RTSP stream that is encoded with H265 " +
                        $"but the selected decoder {SelectedDecoder} does not support this.  Switched to " +
                        $"{Decoders.First(d => !d.Contains("H264 only"))}",
                        EventLogEntryType.Information,
                        1
                    );
                    SelectedDecoder = Decoders.First(d => !d.Contains("H264 only"));
                }
            }
            // Null disables both connect and disconnect commands until the attempt ends.
            IsStarted = null;
            bool result = await Task.Run(async () =>
            {
                try
                {
                    // For example MaxRetries 3 allows up to three attempts, and 0 or below still
                    // allows one. The attempts run back to back with no delay.
                    int retries = MaxRetries < 1 ? 1 : MaxRetries;
                    SetParameters();
                    string mediaAddress = RTSPAddress;
                    // For file URLs, encoded spaces are turned back into spaces before they are
                    // handed to the player.
                    if (mediaAddress.StartsWith("file://"))
                    {
                        mediaAddress = RTSPAddress.Replace("%20" , " ");
                    }
                    string props = string.Empty;
                    if (!string.IsNullOrEmpty(Parameters))
                    {
                        props += Parameters;
                    }

                    do
                    {
                        try
                        {
                            // The audio device is set again before every attempt.
                            if (audioInputState.IsInitialized)
                            {
                                mpLink.SetAudioDevice(audioInputState.DeviceName , audioInputState.Gain);
                            }
                            await mpLink.StartAsync(mediaAddress , props);
                            // No exceptions were thrown, so we can exit the loop
                            break;
                        }
                        catch
                        {
                            // A failure on the last attempt is rethrown, and the outer catch turns
                            // it into a false result after logging.
                            retries--;
                            if (retries == 0)
                            {
                                // We've exhausted all retries, so we need to throw the exception
                                throw;
                            }
                        }
                    } while (retries > 0);
                    return true;
                }
                catch (Exception)
                {
                    await logger.LogAsync($"Failed {RTSPAddress}");
                    return false;
                }
            });
            // The player's IsStartedChanged may already have set IsStarted; this assignment sets
            // the final value from the attempt's outcome.
            IsStarted = result;
            await logger.LogAsync($"IsStarted {IsStarted}");
            if (!result)
            {
                dialog.Show($"Unable to connect to stream at address: {RTSPAddress ?? "Unknown"}. Please try again." , "SoldeNia" , MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Works in one of two directions. In AdvancedMode the Parameters text is the source, and
        /// its values set IsLowLatencyMode, SelectedDecoder and Transport. Otherwise those
        /// properties rewrite their tokens in Parameters and keep any other tokens. Property sets
        /// here raise PropertyChanged, which can re-enter this method; Set raises only on a real
        /// change.
        /// </summary>
        private void SetParameters()
        {
            var parametersString = Parameters;
            const string low_latency_regex = "network\\.low_delay=(\\w+)";
            const string decoder_regex = "decoder\\.\\w+=(\\w+)\\s?";
            const string transport_regex = "rtsp_transport=(\\w+)";
            var low_latency_match = Regex.Match(parametersString , low_latency_regex);
            var decoder_match = Regex.Match(parametersString , decoder_regex);
            var transport_match = Regex.Match(parametersString , transport_regex);

            if (AdvancedMode)
            {
                if (low_latency_match.Success)
                {
                    // Any value starting with t or T counts as true, so "true" and "t" both enable
                    // low latency.
                    IsLowLatencyMode = low_latency_match.Groups[1].Value.StartsWith(
                        "t" , StringComparison.InvariantCultureIgnoreCase);
                }
                // Nvidia is checked before QuickSync, so when both are true, the first decoder
                // containing "Nvidia" wins. When neither is true, SelectedDecoder is left
                // unchanged.
                var nvidia_match = Regex.Match(parametersString , "decoder\\.nvidia=(\\w+)");
                var quicksync_match = Regex.Match(parametersString , "decoder\\.quicksync=(\\w+)");
                if (nvidia_match.Success &&
                    nvidia_match.Groups[1].Value.StartsWith("t" , StringComparison.InvariantCultureIgnoreCase))
                {
                    SelectedDecoder = Decoders.First(d => d.Contains("Nvidia"));
                }
                else if (quicksync_match.Success &&
                    quicksync_match.Groups[1].Value.StartsWith("t" , StringComparison.InvariantCultureIgnoreCase))
                {
                    SelectedDecoder = Decoders.First(d => d.Contains("Quicksync" , StringComparison.OrdinalIgnoreCase));
                }
                // Values starting with u map to UDP and with t to TCP; any other value maps to
                // Default.
                if (transport_match.Success)
                {
                    if (transport_match.Groups[1].Value.StartsWith("U" , StringComparison.InvariantCultureIgnoreCase))
                    {
                        Transport = "UDP";
                    }
                    else if (transport_match.Groups[1].Value.StartsWith("T" , StringComparison.InvariantCultureIgnoreCase))
                    {
                        Transport = "TCP";
                    }
                    else
                    {
                        Transport = "Default";
                    }
                }
            }
            else
            {
                // For example, low latency on, Transport TCP and decoder "Nvidia" starting from an
                // empty string give "network.low_delay=true rtsp_transport=tcp decoder.nvidia=true
                // decoder.quicksync=false".
                string low_latency_string = $"network.low_delay={IsLowLatencyMode.ToString().ToLower()}";
                string decoder_string = $"decoder.nvidia={SelectedDecoder.ToLower().Contains("nvidia").ToString().ToLower()} " +
                    $"decoder.quicksync={SelectedDecoder.ToLower().Contains("quicksync").ToString().ToLower()}";
                // Only the non-Default case is ever written, because a Default transport removes
                // the token below.
                string transport_string = $"rtsp_transport={(Transport == "Default" ? string.Empty : Transport.ToLower())}";
                if (low_latency_match.Success)
                {
                    parametersString = Regex.Replace(parametersString , low_latency_regex , low_latency_string);
                }
                else
                {
                    parametersString += $" {low_latency_string}";
                }
                // Default removes any rtsp_transport token, so the player uses its own transport
                // choice.
                if (Transport == "Default")
                {
                    if (transport_match.Success)
                    {
                        parametersString = Regex.Replace(parametersString, transport_regex, string.Empty).Trim();
                    }
                }
                else
                {
                    if (transport_match.Success)
                    {
                        parametersString = Regex.Replace(parametersString , transport_regex , transport_string).Trim();
                    }
                    else
                    {
                        parametersString += $" {transport_string}";
                    }
                }
                // All decoder.x=y tokens are removed, together with a following space, and then
                // the two current ones are appended at the end.
                if (decoder_match.Success)
                {
                    parametersString = Regex.Replace(parametersString, decoder_regex, string.Empty).Trim();
                }
                parametersString += $" {decoder_string}";
            }
            // Trimming removes the leading space that appending to an empty string leaves.
            Parameters = parametersString.Trim();
        }
        /// <summary>
        /// Runs on a thread-pool thread because the timer has no SynchronizingObject, so Stats,
        /// FullStats and Buffer are set from that thread.
        /// </summary>
        private void StatsTimer_Elapsed(object sender , ElapsedEventArgs e)
        {
            double buffer = mpLink.GetBuffer();
            Buffer = (float)buffer;
            string _stats = $"Buffer: {Buffer:0.00}";
            string width = mpLink.PropsGet("file::info::video.0::width");
            string height = mpLink.PropsGet("file::info::video.0::height");
            _stats += $"\nResolution: {width}x{height}";
            string fpsString = mpLink.PropsGet("stat::fps_avg");
            // fps stays -1 if the property is not a number, and that also blocks the compression
            // ratio below.
            double fps = -1;
            if (double.TryParse(fpsString , out fps))
            {
                _stats += $"\nFPS: {fps:0.00}";
            }
            string bitrateString = mpLink.PropsGet("file::info::kbps_avg");
            double bitrate = -1;
            double MbitsToMBytes = -1;
            if (double.TryParse(bitrateString , out bitrate))
            {
                _stats += $"\nBitrate: {bitrate / 1000:0.00} Mbps";
                if (fps > 0)
                {
                    // Converts kbps to megabytes per second, e.g. 8000 kbps shows "8.00 Mbps" and
                    // gives 1 MB/s; this is computed only when fps is positive.
                    MbitsToMBytes = bitrate / 8000;
                }
            }
            string format = mpLink.PropsGet("stat::video");
            _stats += $"\nFormat: {format ?? "Unknown"}";
            if (!string.IsNullOrEmpty(format))
            {
                // Captures three integers from the format text: the first number, the number in
                // parentheses, and the number after "x" (with an optional minus sign).
                var bitsMatch = Regex.Match(format , @"(\d+)\((\d+)\)x-?(\d+)");
                if (bitsMatch.Success)
                {
                    int bits = int.Parse(bitsMatch.Groups[1].Value);
                    int bytes = int.Parse(bitsMatch.Groups[2].Value);
                    int frames = int.Parse(bitsMatch.Groups[3].Value);
                    // For example groups 16, 4 and 2073600 give 4 * 2073600 / 1E6 = 8.3 MB/frame.
                    double bytesPerFrame = bytes * frames / 1E6;
                    // Integer arithmetic: with the same groups, 4 * 8 / 16 gives 2.
                    _stats += $"\nColor Depth: {bytes * 8 / bits}-bit";
                    _stats += $"\nData Density: {bytesPerFrame:0.0} MB/frame";
                    if (!string.IsNullOrEmpty(videoCodec))
                    {
                        _stats += $"\nCodec: {videoCodec}";
                    }
                    if (MbitsToMBytes > 0)
                    {
                        // For example 3.1 MB/frame at 30 fps over 1 MB/s gives 93:1.
                        _stats += $"\nCompression Ratio: {bytesPerFrame * fps / MbitsToMBytes:0}:1";
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(videoCodec))
                    {
                        _stats += $"\nCodec: {videoCodec}";
                    }
                }
            }
            string _fullStats = "Detailed RTSP Input Statistics:";
            int propCount;
            string propName = null, propValue = null;
            int isNode = 0;
            try
            {
                // An ArgumentException from the property enumeration is swallowed, and FullStats
                // keeps whatever lines were collected before it.
                mpLink.PropsGetCount("file::info" , out propCount);
                for (int p = 0; p < propCount; p++)
                {
                    mpLink.PropsGetByIndex("file::info" , p , ref propName , ref propValue , ref isNode);
                    _fullStats += $"\n{propName}: {propValue}";
                }
            }
            catch (ArgumentException)
            {
            }
            // Both strings are built locally and assigned only at the end, so bound views see each
            // update as a whole.
            Stats = _stats;
            FullStats = _fullStats;
        }
    }
}
