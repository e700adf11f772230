/*
 * Runs one outgoing video stream and holds the settings that are saved for it: resolution, frame
 * rate, server, transmission type, peer IP and presentation id. StartAsync takes the first started
 * preview input and may scale it, watermark it or pass it through a timecode mixer. It then builds
 * the destination from the signaling URL and the selected server, sets the streamer's properties
 * and starts it, retrying every 3 seconds while auto-reconnect is on. StopAsync and
 * ReleaseFailedStart undo the watermark and close the scaled copy. Handlers on inputs, streamers
 * and network stats update IsReconnecting and ReRequestFactor, and stop the stream when an input
 * stops.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MaterialDesignThemes.Wpf;
using MLCHARGENLib;
using MPLATFORMLib;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;
using SoldeNia.Standard.Helpers;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Channels;
using DravaFen.Features.Clients;
using DravaFen.Features.DataSync;
using DravaFen.Features.OneTimePresentations;
using DravaFen.Features.Output;
using DravaFen.Services;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using Size = System.Drawing.Size;

namespace DravaFen.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class SoldeNiaMultiStreamingVM : ObservableObject, ISetting, IId, IStreamConfiguration
    {
        public const string Auto = nameof(Auto);

        private readonly ChannelNameVM channelNameVM;
        private readonly DataRelayService dataOutput;
        private readonly IDialogService dialog;

        /// <summary>
        /// Preview inputs to stream from. StartAsync uses the first one whose IsStarted is true,
        /// and StartCmd can run only while such an input exists.
        /// </summary>
        private readonly IEnumerable<IPreviewInput> inputs;
        private readonly ILogger logger;
        private readonly PresentationSourcesService presentationService;
        private readonly VideoScalingService scaler;
        private readonly ITimeSourceService timeSource;

        private string address;
        private int audioBitrate = 64;
        private RelayCommand copyLinkCmd;
        private RelayCommand copyUrlCmd;
        private int dataEmbedFrequency;
        private double framerate;
        private bool isAudioEnabled;
        private bool isAutoReconnect = true;
        private bool isDataEmbedded;
        private bool isReconnecting;
        private bool isRemoteOnly;
        /// <summary>
        /// Three states: null while a start or stop is under way, true while streaming, false when
        /// idle or after a failed start.
        /// </summary>
        private bool? isStreaming = false;
        private int loginTimeout = 15;
        private Bitmap logoImage;
        /// <summary>
        /// Timecode mixer, created by StartAsync when timecode is enabled. While one exists, its
        /// Mixer output is streamed in place of videoDeliverable, and DataEmbedFrequency changes
        /// are forwarded to it.
        /// </summary>
        private IMixer mixer;
        private RelayCommand openUrlCmd;
        private string peerIP = string.Empty;
        private Presentation presentation;
        private int presentationId;
        private RelayCommand refreshCmd;
        private int reRequestFactor;
        private Size resolution;
        private ServerId selectedServer;
        private IOutputStreamer selectedStreamer;
        private RelayCommand showUrlDialogCmd;
        private string srtContainerName = string.Empty;
        private RelayCommand startCmd;
        private string streamId = string.Empty;
        private RelayCommand stopCmd;
        private StreamClientInfo streamClientInfo;
        private bool streamOnStart;
        /// <summary>
        /// Object handed to the streamer, or to the mixer. It is the same instance as videoSource
        /// unless StartAsync made a scaled copy. A copy is closed and set to null by StopAsync or
        /// ReleaseFailedStart.
        /// </summary>
        private IMPlugins videoDeliverable;
        /// <summary>
        /// The started input's media object, as returned by GetMObject. It is later cast to
        /// IMFormat and IMObject.
        /// </summary>
        private IMPlugins videoSource;
        /// <summary>
        /// Id of the logo item inside the character generator. It stays empty while no watermark is
        /// applied, and a non-empty value tells the stop paths to remove the plugin again.
        /// </summary>
        private string watermarkId = string.Empty;
        private CoMLCharGenClass watermark;

        /// <summary>
        /// Sets only Id and leaves every service field null. An instance built this way can carry
        /// settings values, such as the clone read by ApplySettingsAsync, but cannot start a
        /// stream.
        /// </summary>
        [JsonConstructor]
        public SoldeNiaMultiStreamingVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Constructor chosen by the MvvmLight SimpleIoc container. It wires events on every input,
        /// every streamer, the stats service and this object itself.
        /// </summary>
        [PreferredConstructor]
        public SoldeNiaMultiStreamingVM(
            IEnumerable<IPreviewInput> inputs,
            IEnumerable<IOutputStreamer> streamers,
            IDialogService dialog,
            VideoScalingService scaler,
            IEnumerable<ServerId> servers,
            NetworkStatsService stats,
            int id,
            ILogger logger,
            DataRelayService dataOutput,
            ChannelNameVM channelNameVM,
            ITimeSourceService timeSource,
            PresentationSourcesService presentationService)
                : this(id)
        {
            this.inputs = inputs;
            this.dialog = dialog;
            this.scaler = scaler;
            Streamers = streamers;
            Servers = servers;
            this.logger = logger;
            this.dataOutput = dataOutput;
            this.channelNameVM = channelNameVM;
            this.timeSource = timeSource;
            this.presentationService = presentationService;

            // Every input is watched, so any of them stopping calls StopAsync through
            // Input_IsStartedChanged.
            foreach (var input in inputs)
            {
                input.IsStartedChanged += Input_IsStartedChanged;
            }

            foreach (var streamer in streamers)
            {
                streamer.Error += Streamer_Error;
                streamer.Disconnected += Streamer_Disconnected;
                streamer.Connected += Streamer_Connected;
            }

            // The first entries are 0 and default(Size). StartAsync reads these as keeping the
            // source's own rate and size.
            framerate = FrameRates.FirstOrDefault();
            resolution = Resolutions.FirstOrDefault();

            // First throws on an empty sequence, so Servers and Streamers must each hold at least
            // one item.
            selectedServer = Servers.First();
            selectedStreamer = Streamers.First();
            SelectedStreamerType = selectedStreamer?.TransmissionType;

            if (id == 1)
            {
                isDataEmbedded = true;
            }
            watermarkId = string.Empty;
            watermark = new CoMLCharGenClass();

            // Loaded from a relative path, so it resolves against the process working directory.
            // Constructing the Bitmap throws if the file cannot be opened.
            logoImage = new Bitmap("soldenia_imaging_1200.png");

            // The lambda passes the stats instance itself, so the handler can read its Latency.
            stats.PropertyChanged += (_, e) => Stats_PropertyChanged(stats, e);

            // Listens to its own changes so that choosing a one-time presentation switches to the
            // Box streamer.
            PropertyChanged += SoldeNiaMultiStreamingVM_PropertyChanged;
        }

        /// <summary>
        /// Raised only when the value actually changes, including changes to and from null.
        /// </summary>
        public event EventHandler<bool?> IsStreamingChanged;

        public event EventHandler<ServerId> SelectedServerChanged;

        public string Address
        {
            get => address;
            set => Set(ref address, value);
        }

        public int AudioBitrate
        {
            get => audioBitrate;
            set => Set(ref audioBitrate, value);
        }

        [JsonIgnore]
        public IEnumerable<int> BitRates { get; } = new[] { 5120, 4096, 2048, 1024, 768, 512, 256, 128, 64, 32, 16 };

        [JsonIgnore]
        public string ConnectionId { get; set; }

        /// <summary>
        /// Copies StreamId and can run only when PeerIP parses as an IP address. The clipboard can
        /// refuse access, so on failure the user is told how to copy the text by hand.
        /// </summary>
        [JsonIgnore]
        public RelayCommand CopyLinkCmd => copyLinkCmd ?? (
            copyLinkCmd = new RelayCommand(
            () =>
            {
                try
                {
                    System.Windows.Clipboard.SetText(StreamId);
                }
                catch
                {
                    dialog.Show("The clipboard failed to set. Click the textbox, press CTRL+A, CTRL+C to copy it.", "SoldeNia", MessageBoxButton.OK);
                }
            },
            () => IPAddress.TryParse(PeerIP, out var _), false));

        /// <summary>
        /// Copies Address to the clipboard and discards any exception without telling the user.
        /// </summary>
        [JsonIgnore]
        public RelayCommand CopyUrlCmd => copyUrlCmd ?? (
            copyUrlCmd = new RelayCommand(
            () =>
            {
                try
                {
                    Clipboard.SetDataObject(Address);
                }
                catch (Exception)
                { }
            }));

        /// <summary>
        /// Forwarded only when the value changes, and only to a mixer that exists at that moment.
        /// </summary>
        public int DataEmbedFrequency
        {
            get => dataEmbedFrequency;
            set
            {
                if (Set(ref dataEmbedFrequency, value))
                {
                    mixer?.SetFrequency(value);
                }
            }
        }

        public double FrameRate
        {
            get => framerate;
            set => Set(ref framerate, value);
        }

        /// <summary>
        /// An entry of 0 keeps the source frame rate; any other value makes StartAsync scale the
        /// source to that rate.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<double> FrameRates { get; } = new[] { 0d, 30d, 29.97, 20d, 15d, 5d };

        /// <summary>
        /// Also sets the SRT listener port that PeerIP builds, which is 10000 + Id.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        public bool IsAudioEnabled
        {
            get => isAudioEnabled;
            set => Set(ref isAudioEnabled, value);
        }

        public bool IsAutoReconnect
        {
            get => isAutoReconnect;
            set => Set(ref isAutoReconnect, value);
        }

        public bool IsDataEmbedded => false;

        [JsonIgnore]
        public bool IsReconnecting
        {
            get => isReconnecting;
            set => Set(ref isReconnecting, value);
        }

        [JsonIgnore]
        public bool IsRemoteOnly
        {
            get => isRemoteOnly;
            set => Set(ref isRemoteOnly, value);
        }

        [JsonIgnore]
        public bool? IsStreaming
        {
            get => isStreaming;
            // Private, so only StartAsync and StopAsync move the state, and each change notifies
            // IsStreamingChanged.
            private set
            {
                if (Set(ref isStreaming, value))
                {
                    IsStreamingChanged?.Invoke(this, value);
                }
            }
        }

        public int LoginTimeout
        {
            get => loginTimeout;
            set => Set(ref loginTimeout, value);
        }

        [JsonIgnore]
        public RelayCommand OpenUrlCmd => openUrlCmd ?? (
            openUrlCmd = new RelayCommand(() => SystemCommandHelper.OpenUrlInBrowser(Address)));

        public string PeerIP
        {
            get => peerIP;
            set
            {
                if (Set(ref peerIP, value))
                {
                    var selectedPort = 10000 + Id;
                    StreamId = $"srt://{PeerIP}:{selectedPort}?mode=listener";
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Presentation itself is not serialized, so each change copies its Id into PresentationId
        /// (0 when null) for saving.
        /// </summary>
        [JsonIgnore]
        public Presentation Presentation
        {
            get => presentation;
            set
            {
                if (Set(ref presentation, value))
                {
                    PresentationId = value?.Id ?? 0;
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public int PresentationId
        {
            get => presentationId;
            set => Set(ref presentationId, value);
        }

        /// <summary>
        /// Filled by RefreshPresentationsAsync. ReselectPresentationAsync picks from it.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<Presentation> Presentations { get; } = new ObservableCollection<Presentation>();

        /// <summary>
        /// The reload has to finish before reselecting, because reselection searches the new list.
        /// </summary>
        [JsonIgnore]
        public RelayCommand RefreshCmd =>
            refreshCmd ??
                (refreshCmd = new RelayCommand(async () =>
                {
                    await RefreshPresentationsAsync();
                    await ReselectPresentationAsync();
                }));

        /// <summary>
        /// Set from Stats_PropertyChanged whenever the network latency changes.
        /// </summary>
        [JsonIgnore]
        public int ReRequestFactor
        {
            get => reRequestFactor;
            set => Set(ref reRequestFactor, value);
        }

        /// <summary>
        /// Written through SizeJsonConverter. default(Size) means the source size is kept.
        /// </summary>
        [JsonConverter(typeof(SizeJsonConverter))]
        public Size Resolution
        {
            get => resolution;
            set => Set(ref resolution, value);
        }

        /// <summary>
        /// The first entry, default(Size), means no resize. Every other entry makes StartAsync
        /// scale to that size.
        /// </summary>
        [JsonIgnore]
        public virtual IEnumerable<Size> Resolutions { get; } = new[]
        {
            default(Size),
            new Size(1920, 1080),
            new Size(1280, 720),
            new Size(720, 480),
            new Size(320, 240)
        };

        /// <summary>
        /// SelectedServerChanged is raised only on an actual change.
        /// </summary>
        public ServerId SelectedServer
        {
            get => selectedServer;
            set
            {
                if (Set(ref selectedServer, value))
                {
                    SelectedServerChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// The streamer instance is not serialized. Each change stores its TransmissionType in
        /// SelectedStreamerType, which is saved and later mapped back by ApplySettingsAsync.
        /// </summary>
        [JsonIgnore]
        public IOutputStreamer SelectedStreamer
        {
            get => selectedStreamer;
            set
            {
                if (Set(ref selectedStreamer, value))
                {
                    SelectedStreamerType = value?.TransmissionType;
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public TransmissionTypes? SelectedStreamerType { get; set; }

        [JsonIgnore]
        public IEnumerable<ServerId> Servers { get; }

        public bool ShowPointToPoint { get; }

        [JsonIgnore]
        public RelayCommand ShowUrlDialogCmd =>
            showUrlDialogCmd ?? (showUrlDialogCmd = new RelayCommand(() =>
            {
                // The string must match the Identifier of a DialogHost in the visual tree, or Show
                // throws.
                DialogHost.Show(new StreamUrlDialog { DataContext = this }, "RootDialogHost");
            }));

        /// <summary>
        /// Set by StartAsync from the delivered format, or from Resolution when the format reports
        /// a width of 0.
        /// </summary>
        [JsonIgnore]
        public Size SourceResolution { get; private set; }

        /// <summary>
        /// Can run only with a presentation and a started input. For AwsMediaConnect with a
        /// point-to-point presentation, PeerIP must also parse as an IP address. SelectedStreamer
        /// is dereferenced here, so it must not be null when this is evaluated.
        /// </summary>
        [JsonIgnore]
        public virtual RelayCommand StartCmd =>
            startCmd ??
                (startCmd = new RelayCommand(async () => await StartAsync().ConfigureAwait(false),
                    () => Presentation != null &&
                        inputs.Any(i => i.IsStarted == true) &&
                        (SelectedStreamer.TransmissionType != TransmissionTypes.AwsMediaConnect ||
                            !Presentation.IsPointToPoint ||
                            IPAddress.TryParse(PeerIP, out var _)
                    )));

        /// <summary>
        /// Has no CanExecute; StopAsync itself ignores calls made while nothing is streaming.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StopCmd =>
            stopCmd ??
                (stopCmd = new RelayCommand(async () => await StopAsync().ConfigureAwait(false)));

        [JsonIgnore]
        public StreamClientInfo StreamClientInfo
        {
            get => streamClientInfo;
            set => Set(ref streamClientInfo, value);
        }

        [JsonIgnore]
        public IEnumerable<IOutputStreamer> Streamers { get; }

        [JsonIgnore]
        public string StreamId
        {
            get => streamId;
            set => Set(ref streamId, value);
        }

        public bool StreamOnStart
        {
            get => streamOnStart;
            set => Set(ref streamOnStart, value);
        }

        /// <summary>
        /// Copies saved values onto this live instance. Setting PeerIP also rebuilds StreamId. The
        /// streamer is matched by its saved type and the server by Name, and a value with no match
        /// leaves the current choice in place. clone.SelectedServer must not be null. Nothing is
        /// awaited, so the method runs synchronously.
        /// </summary>
        public async Task ApplySettingsAsync(SoldeNiaMultiStreamingVM clone)
        {
            Resolution = clone.Resolution;
            FrameRate = clone.FrameRate;
            LoginTimeout = clone.LoginTimeout;
            IsAutoReconnect = clone.IsAutoReconnect;
            PeerIP = clone.PeerIP;

            // Only the id is restored here; ReselectPresentationAsync matches against this id when
            // no Presentation is set yet.
            PresentationId = clone.PresentationId;

            StreamOnStart = clone.StreamOnStart;

            if (clone.SelectedStreamerType.HasValue)
            {
                var savedSelectedStreamer = Streamers
                    .FirstOrDefault(s => s.TransmissionType == clone.SelectedStreamerType);

                if (savedSelectedStreamer != null)
                {
                    SelectedStreamer = savedSelectedStreamer;
                }
            }

            var savedSelectedServer = Servers
                .FirstOrDefault(s => s.Name == clone.SelectedServer.Name);

            if (savedSelectedServer != null)
            {
                SelectedServer = savedSelectedServer;
            }
            IsAudioEnabled = clone.IsAudioEnabled;
            AudioBitrate = clone.AudioBitrate;
        }

        /// <summary>
        /// Casts the argument, so any object that is not this type throws InvalidCastException.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            return ApplySettingsAsync((SoldeNiaMultiStreamingVM)clone);
        }

        /// <summary>
        /// Returns the fifth '/'-separated segment of the signaling URL, or an empty string when
        /// there is no client info or URL.
        /// </summary>
        public string GetStreamKey()
        {
            return ParseSignalingServerUrl(StreamClientInfo?.SignalingServerUrl).Key;
        }

        /// <summary>
        /// The list is cleared only after the fetch completes, so it keeps its old items while the
        /// call awaits.
        /// </summary>
        public async Task RefreshPresentationsAsync()
        {
            var presentations = await presentationService.GetPresentationSourcesAsync();

            Presentations.Clear();

            foreach (var p in presentations.Select(p => p.Presentation).ToList())
            {
                Presentations.Add(p);
            }
        }

        /// <summary>
        /// The current Presentation's id wins over the restored PresentationId. For example, with
        /// Presentation null, PresentationId 7 and items with ids 3 and 7, id 7 is chosen; if 7 is
        /// missing, the first item (3) is chosen. An empty list leaves Presentation as it was.
        /// </summary>
        public async Task ReselectPresentationAsync()
        {
            if (!Presentations.Any())
            {
                return;
            }

            var previousId = Presentation?.Id ?? PresentationId;

            var found = Presentations.FirstOrDefault(p => p.Id == previousId);

            Presentation = found ?? Presentations.First();
        }

        /// <summary>
        /// Sets SelectedStreamer to null when no streamer has the given type.
        /// </summary>
        public void SetTransmissionType(TransmissionTypes transmissionType)
        {
            SelectedStreamer = Streamers
                .FirstOrDefault(s => s.TransmissionType == transmissionType);
        }

        /// <summary>
        /// Builds the pipeline and starts the selected streamer. The retries argument only counts
        /// calls for logging.
        /// </summary>
        public async Task StartAsync(int retries = 0)
        {
            await logger.LogAsync("Start attempted");

            // Null shows the UI that a start is in progress until it succeeds or fails.
            IsStreaming = null;

            if (Presentation == null)
            {
                dialog.ShowDialog("Unknown presentation.", "SoldeNia", MessageBoxButton.OK);
                IsStreaming = false;
                return;
            }

            var input = inputs.FirstOrDefault(i => i.IsStarted == true);

            if (input == null)
            {
                await logger.LogAsync("Cannot start streaming an input that's not started.");
                IsStreaming = false;
                return;
            }

            videoSource = input.GetMObject() as IMPlugins;

            videoDeliverable = videoSource;

            // Scaling happens for a test presentation on a local-capture SKU, or when a resolution
            // or frame rate is set. For example, with Resolution default, FrameRate 15 and a
            // 1920x1080 source at 29.97, the scaled copy is 1920x1080 at 15.
            if ((SKUService.ShowLocalMediaCapture && Presentation.IsTest) ||
                Resolution != default || FrameRate != 0)
            {
                ((IMFormat)videoSource).FormatVideoGet(
                    eMFormatType.eMFT_Convert,
                    out var videoProperties,
                    out var _,
                    out var _);

                var startingResolution =
                    Resolution == default ?
                        new Size(videoProperties.nWidth, videoProperties.nHeight) :
                        Resolution;

                var startingFrameRate =
                    FrameRate == 0 ?
                        videoProperties.dblRate :
                        FrameRate;

                videoDeliverable =
                    scaler.GetScaledSource(
                        (IMObject)videoSource,
                        startingResolution,
                        startingFrameRate);
            }

            // On a local-capture SKU the logo goes on the scaled copy; otherwise it goes on the
            // original source object.
            if (Presentation.IsTest)
            {
                if (SKUService.ShowLocalMediaCapture)
                {
                    EmbedWatermark(videoDeliverable);
                }
                else
                {
                    EmbedWatermark(videoSource);
                }
            }

            ((IMFormat)videoDeliverable).FormatVideoGet(
                eMFormatType.eMFT_Convert,
                out var sourceVideoProperties,
                out var _,
                out var _);

            // When the delivered format reports a width of 0, the chosen Resolution is recorded in
            // its place.
            if (sourceVideoProperties.nWidth == 0)
            {
                SourceResolution = Resolution;
            }
            else
            {
                SourceResolution = new Size(sourceVideoProperties.nWidth, sourceVideoProperties.nHeight);
            }

            // Closes the previous start's mixer before a new one may be created.
            mixer?.Close();
            if (SKUService.IsTimecodeEnabled)
            {
                mixer = new TimecodeMixer((IMFormat)videoDeliverable, timeSource);
            }
            // Streams the mixer output when a mixer exists, otherwise the deliverable itself.
            var streamSource = mixer?.Mixer ?? videoDeliverable;

            (string uniqueStreamKey, string uniquePath, string uniqueStreamName) =
                ParseSignalingServerUrl(StreamClientInfo.SignalingServerUrl);

            // Working copies, so one-time presentations can replace the path and key below.
            // StreamClientInfo must not be null here, unlike in GetStreamKey.
            string streamKey = uniqueStreamKey;
            string path = uniquePath;
            string streamName = uniqueStreamName;

            // bool interpolation gives the strings "True" or "False".
            SelectedStreamer.PropsSet("soldenia:audio", $"{IsAudioEnabled}");

            // This path sends SRT to the server on port 1935, with the stream key in streamid. A
            // point-to-point presentation uses StreamId instead, with listener turned into caller.
            // It returns before the one-time address logic and the auto-reconnect retry.
            if (SelectedStreamer.TransmissionType == TransmissionTypes.AwsMediaConnect)
            {
                var url = $"srt://{SelectedServer.Address}:1935?streamid=input/live/{streamKey}";
                Address = url;
                if (Presentation.IsPointToPoint)
                {
                    url = StreamId.Replace("listener", "caller");
                }
                Address = url;
                SelectedStreamer.PropsSet("soldenia:address", url);

                try
                {
                    await SelectedStreamer.StartAsync(streamSource);
                    IsReconnecting = false;
                    IsStreaming = true;
                }
                catch
                {
                    IsStreaming = false;
                    // Undoes the watermark and scaled copy, because StopAsync would return early
                    // while IsStreaming is false.
                    ReleaseFailedStart();
                }

                return;
            }
            else
            {
                // The timeout is given in milliseconds, so the default of 15 seconds becomes
                // "15000".
                SelectedStreamer.PropsSet("login_timeout", TimeSpan.FromSeconds(LoginTimeout).TotalMilliseconds.ToString());
                SelectedStreamer.PropsSet("video_bitrate_min", "64K");
                SelectedStreamer.PropsSet("constant_quality.min_fps", "1");

                // Point-to-point clears the multicast settings and allows every ICE transport.
                // Otherwise the stream goes through multicast on the selected server, relay-only
                // through its TURN server on port 3478.
                if (Presentation.IsPointToPoint)
                {
                    SelectedStreamer.PropsSet("multicast_type", string.Empty);
                    SelectedStreamer.PropsSet("multicast_server", string.Empty);
                    SelectedStreamer.PropsSet("ice_transports", "all");
                }
                else
                {
                    SelectedStreamer.PropsSet("multicast_type", "janus");
                    SelectedStreamer.PropsSet("multicast_server", $"ws://{SelectedServer.Address}:8188");
                    SelectedStreamer.PropsSet("turn_server", $"turn:{SelectedServer.Address}:3478");
                    SelectedStreamer.PropsSet("ice_transports", "relay");
                    SelectedStreamer.PropsSet("turn_user", "<turn-user>");
                    SelectedStreamer.PropsSet("turn_password", "<turn-password>");
                }
            }

            // A one-time presentation gets a new random path and key on every start, including
            // each retry.
            if (Presentation.IsOneTime)
            {
                path = StringHelpers.RandomString();
                streamKey = StringHelpers.RandomString();
            }

            // The id is padded to eight digits: Id 42 with path "abc" gives "0000004 2abc" without
            // the space, that is "00000042abc".
            if (Presentation.UseIdInAddress)
            {
                path = $"{Presentation.Id:00000000}{path}";
            }

            var address = $"https://{SelectedServer.Address}:443/{path}/{streamKey}";
            Address = address;

            // Runs the start on the thread pool and turns any exception into a false result.
            var success = await Task.Run(async () =>
            {
                try
                {
                    // Only the Box streamer is given the address as a property before starting.
                    if (SelectedStreamer.TransmissionType == TransmissionTypes.Box)
                    {
                        SelectedStreamer.PropsSet("soldenia:address", address);
                    }

                    var starter = SelectedStreamer.StartAsync(streamSource);
                    await starter;

                    if (starter.Exception != null)
                    {
                        throw starter.Exception;
                    }

                    EventLogService.WriteEntry(
                        "SoldeNiaMultiStreamingVM",
                        $"Stream started successfully to {address}",
                        EventLogEntryType.SuccessAudit);

                    return true;
                }
                catch (Exception ex)
                {
                    string message = $"The Stream failed to start to address:{address}\n";
                    // The dialog is shown only when auto-reconnect is off, so retries every 3
                    // seconds do not each open one.
                    if (!IsAutoReconnect)
                    {
                        dialog.Show($"{message}Please try again or contact support@streaming.example\n{ex.Message}", "Streaming Failed", MessageBoxButton.OK);
                    }

                    message += $"{ex.Message}\n";
                    message += $"{ex.StackTrace}\n";

                    await logger.LogAsync(message);

                    EventLogService.WriteEntry(
                        $"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM",
                        message,
                        EventLogEntryType.Error,
                        1);

                    return false;
                }
            }).ConfigureAwait(false);

            // Moves IsStreaming from null to the outcome.
            IsStreaming = success;

            if (IsStreaming == false)
            {
                await logger.LogAsync("Start Failed");
                // Removes the watermark and closes the scaled copy so the next attempt starts from
                // the raw source.
                ReleaseFailedStart();
            }
            else
            {
                await logger.LogAsync("Start Succeeded");
            }

            // Retries by calling itself every 3 seconds, as the streamers retry a dropped stream,
            // for as long as auto-reconnect stays on and starts keep failing. The retry count is
            // only logged.
            if (!success && IsAutoReconnect)
            {
                await logger.LogAsync("Attempting reconnected");

                EventLogService.WriteEntry("SoldeNiaMultiStreamingVM",
                    $"Attempting reconnect to {address}\nRetry Count: {retries + 1}",
                    EventLogEntryType.Warning);

                await Task.Delay(TimeSpan.FromSeconds(3));
                await StartAsync(retries + 1);
            }
        }

        /// <summary>
        /// Does nothing unless IsStreaming is true, so a stop requested during a start (null) or
        /// after a failure is ignored.
        /// </summary>
        public async Task StopAsync()
        {
            await logger.LogAsync("stop was called");
            if (IsStreaming != true)
            {
                await logger.LogAsync("...and you weren't streaming");
                return;
            }

            IsStreaming = null;

            // The logo was added to either the scaled copy or the source, so removal is tried on
            // both.
            if (!string.IsNullOrEmpty(watermarkId))
            {
                watermark
                    .RemoveItem(
                        watermarkId,
                        0);

                watermarkId = string.Empty;

                videoDeliverable
                    .PluginsRemove(watermark);

                videoSource.PluginsRemove(watermark);
            }

            // Stops the streamer off the calling thread. IsStreaming becomes false only after
            // every step has finished.
            await Task.Run(async () =>
            {
                await logger.LogAsync("stopping the streamer");
                await SelectedStreamer.StopAsync().ConfigureAwait(false);
                // A scaled copy is owned here and must be closed; the source object belongs to the
                // input and is left open.
                if (!videoSource.Equals(videoDeliverable))
                {
                    ((IMObject)videoDeliverable).ObjectClose();
                    videoDeliverable = null;
                }
                // The timecode mixer streams from the deliverable, so it is closed with it.
                mixer?.Close();
                Address = string.Empty;
                IsReconnecting = false;
                IsStreaming = false;
            });
        }

        /// <summary>
        /// A failed start removes its watermark item and closes its scaled copy here, because
        /// StopAsync returns early when nothing is streaming.
        /// </summary>
        private void ReleaseFailedStart()
        {
            // Same watermark removal as StopAsync, for starts that never reached the streaming
            // state.
            if (!string.IsNullOrEmpty(watermarkId))
            {
                watermark.RemoveItem(watermarkId, 0);
                watermarkId = string.Empty;
                videoDeliverable.PluginsRemove(watermark);
                videoSource.PluginsRemove(watermark);
            }

            if (!videoSource.Equals(videoDeliverable))
            {
                ((IMObject)videoDeliverable).ObjectClose();
                videoDeliverable = null;
            }
        }

        private static (string Key, string Path, string Name) ParseSignalingServerUrl(string signalingAddress)
        {
            if (string.IsNullOrEmpty(signalingAddress))
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            var details = signalingAddress.Split('/');
            var streamKey = details[4];
            var path = details[3];
            var streamName = $"{details[0]}//{details[2]}";

            return (streamKey, path, streamName);
        }

        /// <summary>
        /// Scales the logo to 75% of the video width while keeping its aspect ratio. For example, a
        /// 1920-wide video and a 1200x600 logo give 1440x720. Any failure is swallowed, so the
        /// stream starts without a logo.
        /// </summary>
        private void EmbedWatermark(IMPlugins video)
        {
            try
            {
                ((IMFormat)video)
                    .FormatVideoGet(
                        eMFormatType.eMFT_Convert,
                        out var videoProperties,
                        out var _,
                        out var _);

                double scaleFactor = 0.75;
                var resultant_width = videoProperties.nWidth * scaleFactor;
                var resultant_height = logoImage.Height * resultant_width / logoImage.Width;

                // The generator writes the new item's id into watermarkId through the ref
                // argument; later calls address the item by that id.
                watermark
                    .AddImageByHandle(
                        logoImage.GetHbitmap().ToInt32(),
                        0,
                        0,
                        0,
                        0,
                        ref watermarkId);

                watermark
                    .SetItemSize(watermarkId, resultant_width, resultant_height, 0, 0);

                watermark
                    .SetItemAnchorPos(watermarkId, default(eCG_Align), default(eCG_Align));

                // An alpha of 128 on the 0-255 scale draws the logo at about half opacity.
                watermark
                    .SetItemAlpha(watermarkId, 128, 0);

                watermark
                    .ShowItem(watermarkId, 1, 0);

                video
                    .PluginsAdd(watermark, 0);
            }
            catch
            { }
        }

        /// <summary>
        /// Reads back the address the streamer holds. Returns an empty string when there is no
        /// streamer or the property is null.
        /// </summary>
        private string GetAddress()
        {
            string uri = string.Empty;
            SelectedStreamer?.PropsGet("soldenia:address", out uri);
            return uri ?? string.Empty;
        }

        /// <summary>
        /// Logs each input state. A stop (false) also stops the stream. StreamClientInfo is
        /// re-notified for every state.
        /// </summary>
        private async void Input_IsStartedChanged(object sender, bool? isStarted)
        {
            if (isStarted == true)
            {
                await logger.LogAsync($"Input {Id} started");
                EventLogService.WriteEntry("SoldeNiaMultiStreamingVM", $"Input {Id} started", EventLogEntryType.Information);
            }

            if (isStarted == false)
            {
                await logger.LogAsync($"Input {Id} stopped");
                EventLogService.WriteEntry("SoldeNiaMultiStreamingVM", $"Input {Id} stopped", EventLogEntryType.Information);
                await StopAsync();
            }

            if (isStarted == null)
            {
                await logger.LogAsync($"Input {Id} starting/stopping");
                EventLogService.WriteEntry("SoldeNiaMultiStreamingVM", $"Input {Id} starting/stopping", EventLogEntryType.Information);
            }

            RaisePropertyChanged(nameof(StreamClientInfo));
        }

        /// <summary>
        /// Example: a streamer latency of 900 and a network latency of 100 give floor(900 / 300) =
        /// 3.
        /// </summary>
        private void Stats_PropertyChanged(NetworkStatsService stats, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NetworkStatsService.Latency))
            {
                ReRequestFactor = (int)Math.Floor(SelectedStreamer.Latency / (stats.Latency * 3.0));
            }
        }

        private async void Streamer_Connected(object sender, EventArgs e)
        {
            await logger.LogAsync("Streamer connected");
            // A successful reconnect clears the flag that Streamer_Disconnected set.
            IsReconnecting = false;
        }

        private async void Streamer_Disconnected(object sender, EventArgs e)
        {
            // Only flags reconnecting when auto-reconnect is on; the streamer events come from
            // every streamer, not just the selected one.
            if (IsAutoReconnect)
            {
                await logger.LogAsync("Streamer disconnected. Attempting reconnection.");
                IsReconnecting = true;
            }
            else
            {
                await logger.LogAsync("Streamer disconnected. Auto reconnect is off");
            }
        }

        private async void Streamer_Error(object sender, string e)
        {
            await logger.LogAsync("There's been a steamer error: " + e);

            // Every streamer error message is shown to the user as a dialog.
            dialog.Show(e, "SoldeNia", MessageBoxButton.OK);
        }

        private void SoldeNiaMultiStreamingVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Presentation == null)
            {
                return;
            }

            // A one-time presentation forces the Box streamer. First throws if no streamer has
            // that type.
            if (e.PropertyName == nameof(Presentation) && Presentation.IsOneTime)
            {
                SelectedStreamer = Streamers
                    .First(s => s.TransmissionType == TransmissionTypes.Box);
            }
        }
    }
}
