/*
 * Drives a presentation stream from a WPF view. It keeps the chosen presentation source, its
 * channel and an access code, builds a stream URL from the channel's output settings, and starts
 * one of the injected stream inputs on it. Channel starts go through the parameterless StartAsync,
 * which picks the room-based or the plain address overload; both stop every input, choose the one
 * whose transmission type matches, and pass the URL to StartAsync(url, input). That overload
 * refetches the channel and starts the input. IsStarted is null while starting or stopping, true
 * after a start succeeds, and false after a stop or a failure.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Standard.Enum;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Clients;
using DravaFen.Services;
using SymeBex.Helpers;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace DravaFen.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class PresentationInputVM : ObservableObject, IPreviewInputVM, ISetting, IId
    {
        #region Events

        /// <summary>
        /// Raised with this view model as sender when any of the injected stream inputs reports a
        /// connection.
        /// </summary>
        public event EventHandler? Connected;

        /// <summary>
        /// Raised with this view model as sender when any injected input disconnects, after
        /// AccessCode has been cleared.
        /// </summary>
        public event EventHandler? Disconnected;

        /// <summary>
        /// Carries the new IsStarted value, including null, and fires only when the value actually
        /// changes.
        /// </summary>
        public event EventHandler<bool?>? IsStartedChanged;

        #endregion Events

        #region Constructors

        /// <summary>
        /// On this path only Id is set; the services, Icon and input event subscriptions are left
        /// unset.
        /// </summary>
        [JsonConstructor]
        public PresentationInputVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// This is the constructor the MvvmLight IoC container uses. It chains to the Id
        /// constructor first, then stores the services and wires the events. functionsService is
        /// not kept in a field; only the PropertyChanged handler below captures it.
        /// </summary>
        [PreferredConstructor]
        public PresentationInputVM(
            int id,
            IEnumerable<IStreamInput> streamInputs,
            IDialogService dialog,
            IDispatcher dispatcher,
            PresentationSourcesService presentationService,
            StreamFunctionsService functionsService,
            ILogger logger,
            IdentityService identityService,
            IReadOnlyAudioInputState audioInputState) : this(id)
        {
            this.streamInputs = streamInputs;
            this.dialog = dialog;
            this.dispatcher = dispatcher;
            this.presentationService = presentationService;
            this.logger = logger;
            this.identityService = identityService;
            this.audioInputState = audioInputState;

            // Gain changes reach the running input only while it is started; see
            // AudioInputState_GainChanged.
            audioInputState.GainChanged += AudioInputState_GainChanged;

            // Icon stays null when the resource isn't found, because the as-cast then yields null.
            this.Icon = Application.Current.TryFindResource("Presentation2") as PathGeometry;

            // Every input is subscribed, not only the active one, so a connect or disconnect from
            // any of them is relayed.
            foreach (var input in streamInputs)
            {
                input.Connected += Input_Connected;
                input.Disconnected += Input_Disconnected;
            }

            // The handler runs for every property change, including the ones it causes itself.
            // Setting Summary raises PropertyChanged again, and the name check stops that from
            // rebuilding Summary in a loop.
            PropertyChanged += async (a, e) =>
            {
                if (e.PropertyName != nameof(Summary))
                {
                    if (SelectedPresentation != null && Channel != null)
                    {
                        // resolution is the field set after a successful start, so before the
                        // first start this line shows an empty value.
                        var summary = $"Presentation: {SelectedPresentation?.Presentation?.Title}";
                        summary += $"\nResolution: {resolution}";
                        summary += $"\nChannel: {Channel?.Name}";
                        Summary = summary;
                    }
                }

                // A code must be exactly six characters and a presentation with an Id must be
                // selected before the remote function is called. For example, "12345" sets
                // IsValidAccessCode false without any remote call.
                if (e.PropertyName == nameof(AccessCode))
                {
                    if (AccessCode != null)
                    {
                        if (AccessCode.Length != 6)
                        {
                            IsValidAccessCode = false;
                            return;
                        }
                        if (SelectedPresentation?.Presentation?.Id == null)
                        {
                            IsValidAccessCode = false;
                            return;
                        }

                        // The result goes through the IsValidAccessCode setter, which makes
                        // StartCmd re-query CanExecute.
                        IsValidAccessCode = await functionsService.ExecuteFunction<bool>("Presentation/isvalidaccesscode", SelectedPresentation?.Presentation?.Id.ToString(), AccessCode);
                    }
                }
            };
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Not serialized; StopAsync and input disconnects reset it to empty.
        /// </summary>
        private string accessCode = string.Empty;

        [JsonIgnore]
        public string AccessCode
        {
            get => accessCode;
            set => Set(ref accessCode, value);
        }

        /// <summary>
        /// Holds the URL last passed to StartAsync(url, input), which RestartInputCmd reuses.
        /// StartOneTimeAsync instead reads it as the one-time RTMP address.
        /// </summary>
        private string address;

        public string Address
        {
            get => address;
            set => Set(ref address, value);
        }

        private Channel channel;

        public Channel Channel
        {
            get => channel;
            set => Set(ref channel, value);
        }

        [JsonIgnore]
        public PathGeometry? Icon { get; }

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// When true, StartCmd skips the access-code check and SelectPresentationAsync starts the
        /// stream by itself.
        /// </summary>
        private bool ignoreAccessCode;

        [JsonIgnore]
        public bool IgnoreAccessCode
        {
            get => ignoreAccessCode;
            set
            {
                if (Set(ref ignoreAccessCode, value))
                    StartCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Shows the ToString text.
        /// </summary>
        [JsonIgnore]
        public string InputType => ToString();

        /// <summary>
        /// True only while RefreshPresentationSourceAsync is fetching sources.
        /// </summary>
        private bool isRefreshing;

        public bool IsRefreshing
        {
            get => isRefreshing;
            private set => Set(ref isRefreshing, value);
        }

        private bool? isStarted = false;

        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                if (Set(ref isStarted, value))
                    IsStartedChanged?.Invoke(this, value);
            }
        }

        private bool isValidAccessCode;

        public bool IsValidAccessCode
        {
            get => isValidAccessCode;
            set
            {
                if (Set(ref isValidAccessCode, value))
                    StartCmd.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The list is replaced on the dispatcher through MakeEqualTo, so bound views get their
        /// updates on the dispatcher thread.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<PresentationSources> PresentationSources { get; } = [];

        private RelayCommand? refreshCmd;

        [JsonIgnore]
        public RelayCommand RefreshCmd => refreshCmd ??= new RelayCommand(async () => await RefreshPresentationSourceAsync());

        private RelayCommand? restartCmd;

        /// <summary>
        /// Stops, waits one second, then starts again. StartAsync runs on whatever Channel
        /// StopAsync left after reselecting by presentation Id and channel name.
        /// </summary>
        [JsonIgnore]
        public RelayCommand RestartCmd => restartCmd ??= new(async () =>
        {
            await StopAsync();
            await Task.Delay(1000);
            await StartAsync();
        });

        private RelayCommand? restartInputCmd;

        /// <summary>
        /// Restarts only the current input on the stored address. It doesn't refetch the channel
        /// and doesn't change IsStarted.
        /// </summary>
        [JsonIgnore]
        public RelayCommand RestartInputCmd => restartInputCmd ??= new(async () =>
        {
            await input.StopAsync();
            await Task.Delay(1000);
            await input.StartAsync(address);
        });

        private RelayCommand? restartInputInputCmd;

        [JsonIgnore]
        public RelayCommand RestartInputInputCmd => restartInputInputCmd ??= new(async () =>
        {
        });

        private PresentationSources selectedPresentation;

        public PresentationSources SelectedPresentation
        {
            get => selectedPresentation;
            set => Set(ref selectedPresentation, value);
        }

        private RelayCommand<int>? setLatencyCmd;

        /// <summary>
        /// Stores the value as given. An SRT start rescales it later; see the latency steps in the
        /// address builders.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<int> SetLatencyCmd => setLatencyCmd ??= new RelayCommand<int>(l =>
        {
            if (Channel == null || Channel.Output == null)
                return;

            Channel.Output.Latency = l;
        });

        private RelayCommand? startCmd;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as: (IgnoreAccessCode, or a non-empty
        /// code that is valid) and the channel output is streaming. For example, code "123456"
        /// validated true on a streaming output enables the command, and a null Channel disables
        /// it. CanExecute is re-queried here only when IgnoreAccessCode or IsValidAccessCode
        /// changes.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ??= new RelayCommand(async () => await StartAsync(),
            () => (IgnoreAccessCode || !string.IsNullOrEmpty(AccessCode) && IsValidAccessCode) && Channel?.Output.IsStreaming == true);

        private RelayCommand? startOneTimeCmd;

        [JsonIgnore]
        public RelayCommand StartOneTimeCmd => startOneTimeCmd ??= new RelayCommand(async () => await StartOneTimeAsync());

        private RelayCommand? stopCmd;

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ??= new RelayCommand(async () => await StopAsync());

        private string summary;

        public string Summary
        {
            get => summary;
            private set => Set(ref summary, value);
        }

        #endregion Properties

        #region Fields

        private readonly IReadOnlyAudioInputState audioInputState;
        private readonly IDialogService dialog;
        private readonly IDispatcher dispatcher;
        private readonly IdentityService identityService;
        /// <summary>
        /// The input chosen by the last start path; RestartInputCmd and gain changes act on it.
        /// </summary>
        private IStreamInput input;
        private readonly ILogger logger;
        /// <summary>
        /// The clone stored by ApplySettingsAsync, which SelectPresentationAsync matches against.
        /// </summary>
        private PresentationInputVM savedSettings;
        private readonly PresentationSourcesService presentationService;
        /// <summary>
        /// Output resolution text for Summary, set only after a successful start.
        /// </summary>
        private string resolution;
        private readonly IEnumerable<IStreamInput> streamInputs;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Only keeps the clone; the actual selection happens later in SelectPresentationAsync. A
        /// clone of another type leaves savedSettings null.
        /// </summary>
        public async Task ApplySettingsAsync(object clone)
        {
            savedSettings = clone as PresentationInputVM;
            Console.WriteLine();
        }

        /// <summary>
        /// Returns early without touching IsRefreshing when no group is set. One-time presentations
        /// are filtered out. If the service returns nothing else, the list and the selection are
        /// left as they were.
        /// </summary>
        public async Task RefreshPresentationSourceAsync()
        {
            if (string.IsNullOrEmpty(presentationService.GroupId))
                return;

            // The old selection is captured before the list is replaced and then restored by
            // presentation Id and channel name, not by reference.
            var selected = SelectedPresentation;
            var chan = Channel;

            IsRefreshing = true;

            var presentations = (await presentationService.GetPresentationSourcesAsync()).Where(p => p.Presentation.IsOneTime == false);
            if (presentations != null && presentations.Any())
            {
                dispatcher.Invoke(() => PresentationSources.MakeEqualTo(presentations));

                // For example, if the previous Id was 7 and the new list has no Id 7,
                // SelectedPresentation becomes null and so does Channel.
                SelectedPresentation = PresentationSources.FirstOrDefault(p => p.Presentation?.Id == selected?.Presentation.Id);
                Channel = SelectedPresentation?.Channels.FirstOrDefault(c => c.Name == chan?.Name);
            }

            IsRefreshing = false;
        }

        /// <summary>
        /// Restores the saved selection once sources are loaded. The presentation is matched by Id,
        /// and the saved Channel is taken only if that presentation has a channel with the same
        /// stream key. An automatic start happens only when IgnoreAccessCode is true; otherwise a
        /// code is still needed.
        /// </summary>
        public async Task SelectPresentationAsync()
        {
            if (savedSettings == null)
                return;

            SelectedPresentation = PresentationSources.FirstOrDefault(p => p.Presentation?.Id == savedSettings.SelectedPresentation?.Presentation?.Id);

            if (SelectedPresentation != null)
            {
                if (SelectedPresentation.Channels.Any(c => c.Output.StreamKey == savedSettings.Channel?.Output?.StreamKey))
                {
                    Channel = savedSettings.Channel;
                    if (!IgnoreAccessCode)
                        return;

                    // The task isn't awaited, so this method returns before the start finishes.
                    _ = StartAsync();
                }
            }
        }

        /// <summary>
        /// Starts the given presentation on the current channel's stream key, so Channel must
        /// already be set. It throws ArgumentException when the presentation isn't in
        /// PresentationSources and KeyNotFoundException when no channel there shares the key. The
        /// matched channel is refetched before the parameterless start.
        /// </summary>
        public async Task StartAsync(Presentation presentation)
        {
            if (SelectedPresentation == null || SelectedPresentation.Presentation.Id != presentation.Id)
            {
                var selected = PresentationSources.FirstOrDefault(p => p.Presentation != null && p.Presentation.Id == presentation.Id);
                if (selected == null)
                    throw new ArgumentException("Presentation doesn't exist.");

                SelectedPresentation = selected;
            }

            var channel = SelectedPresentation.Channels.FirstOrDefault(c => c.Output.StreamKey == Channel.Output.StreamKey);
            if (channel == null)
                throw new KeyNotFoundException($"No channel was found matching stream key: {Channel.Output.StreamKey}");

            Channel = await presentationService.GetChannelAsync(channel.Output.StreamKey);

            await StartAsync();
        }

        public async Task StartAsync(string serverAddress, string streamKey, TransmissionTypes transmissionType)
        {
            await logger.LogAsync($"Starting stream: {serverAddress ?? "null server"} - {streamKey ?? "null stream key"} - {transmissionType}");
            IsStarted = null;
            await logger.LogAsync($"Is started null");

            // Every input is stopped first, so only the one chosen below is started.
            foreach (var input in streamInputs)
            {
                await input.StopAsync();
            }

            // A null input is logged and passed on, and StartAsync(url, input) then sets IsStarted
            // false.
            input = streamInputs.FirstOrDefault(s => s.TransmissionType == transmissionType);

            await logger.LogAsync("is input null: " + (input == null).ToString());

            var address = $"https://{serverAddress}/{streamKey}/{streamKey}";
            await logger.LogAsync("at address " + address);
            if (string.IsNullOrEmpty(address))
            {
                dialog.ShowDialog("Error starting stream. Invalid address: " + address);
                IsStarted = false;
                return;
            }

            // The address was just built as an https URL, so it contains neither "streamid=" nor
            // "mode=" unless the server or key does. The last branch therefore normally replaces
            // it with an srt URL on port 1935 whose stream id names the output path.
            if (transmissionType == TransmissionTypes.SRT)
            {
                if (address.Contains("streamid="))
                {
                    address = address.Replace("=input", "=output");
                }
                else if (address.Contains("mode="))
                {
                    address = address.Replace("mode=caller", "mode=listener");
                }
                else
                {
                    address = $"srt://{serverAddress}:1935?streamid=output/live/{streamKey}";
                }

                // The divided value is written back to Channel.Output. For example, 2000 becomes
                // 2, and the next step appends &latency=2000000. A value of 5 is kept and gives
                // 5000000, and a second start sees 2 rather than 2000.
                if (Channel.Output.Latency > 10)
                    Channel.Output.Latency = Channel.Output.Latency / 1000;

                if (Channel.Output.Latency > 0)
                    address += $"&latency={Channel.Output.Latency * 1000 * 1000}";
            }

            await StartAsync(address, input);
        }

        /// <summary>
        /// Room addressing: the path is room then stream key; everything else matches the
        /// three-argument overload.
        /// </summary>
        public async Task StartAsync(string serverAddress, string roomId, string streamKey, TransmissionTypes transmissionType)
        {
            await logger.LogAsync($"Starting stream: {serverAddress ?? "null server"} - {roomId ?? "null room Id"} - {streamKey ?? "null stream key"} - {transmissionType}");
            IsStarted = null;
            await logger.LogAsync($"Is started null");

            foreach (var input in streamInputs)
            {
                await input.StopAsync();
            }

            input = streamInputs.FirstOrDefault(s => s.TransmissionType == transmissionType);

            await logger.LogAsync("is input null: " + (input == null).ToString());

            var address = $"https://{serverAddress}/{roomId}/{streamKey}";
            await logger.LogAsync("at address " + address);
            if (string.IsNullOrEmpty(address))
            {
                dialog.ShowDialog("Error starting stream. Invalid address: " + address);
                IsStarted = false;
                return;
            }

            if (transmissionType == TransmissionTypes.SRT)
            {
                if (address.Contains("streamid="))
                {
                    address = address.Replace("=input", "=output");
                }
                else if (address.Contains("mode="))
                {
                    address = address.Replace("mode=caller", "mode=listener");
                }
                else
                {
                    address = $"srt://{serverAddress}:1935?streamid=output/live/{streamKey}";
                }

                if (Channel.Output.Latency > 10)
                    Channel.Output.Latency = Channel.Output.Latency / 1000;

                if (Channel.Output.Latency > 0)
                    address += $"&latency={Channel.Output.Latency * 1000 * 1000}";
            }

            await StartAsync(address, input);
        }

        /// <summary>
        /// Entry point for StartCmd, RestartCmd and the automatic start. When Channel is null it
        /// returns with IsStarted unchanged. SelectedPresentation must be set.
        /// </summary>
        public async Task StartAsync()
        {
            if (Channel == null)
                return;

            IsStarted = null;

            if (SelectedPresentation.Presentation.UseIdInAddress)
            {
                // The Id is padded to eight digits, so Id 42 with key K gives the room 00000042K.
                var room = $"{SelectedPresentation.Presentation.Id:00000000}{Channel.Output.StreamKey}";

                var identities = await identityService.GetIdentitiesByGroupId(SelectedPresentation.Presentation.GroupId);
                // Takes the first identity whose ComputerName value occurs inside the channel
                // name. If IsOld judges its Type and Version as old, the room falls back to the
                // bare stream key.
                var identity = identities.FirstOrDefault(i => i.ContainsKey("ComputerName") && Channel.Name.Contains(i["ComputerName"]));
                if (identity != null)
                {
                    if (IsOld(identity["Type"], identity["Version"]))
                        room = $"{Channel.Output.StreamKey}";
                }

                await StartAsync(Channel.Output.Server.Address, room, Channel.Output.StreamKey, Channel.Output.TransmissionType);
            }
            else
            {
                await StartAsync(Channel.Output.Server.Address, Channel.Output.StreamKey, Channel.Output.TransmissionType);
            }
        }

        /// <summary>
        /// Final step of every channel start. The channel is refetched by stream key before use,
        /// the input's resolution is locked to the source resolution before it starts, and the
        /// audio device is set before the input starts. Every early exit and every caught exception
        /// sets IsStarted false.
        /// </summary>
        public async Task StartAsync(string url, IStreamInput input)
        {
            IsStarted = null;
            await logger.LogAsync("is started is null again");

            if (Channel?.Output?.StreamKey == null)
            {
                IsStarted = false;
                return;
            }

            Channel = await presentationService.GetChannelAsync(Channel.Output.StreamKey);

            await logger.LogAsync($"Got channel {Channel?.Output?.StreamKey ?? " some piece of that was null"}? {Channel == null}");

            if (Channel == null)
            {
                IsStarted = false;
                return;
            }

            if (input == null)
            {
                IsStarted = false;
                return;
            }

            var resolution = Channel.Output.SourceResolution;

            input.LockResolution(resolution);
            await logger.LogAsync($"setting resolution: {resolution.Width}x{resolution.Height}");

            try
            {
                await logger.LogAsync($"Start called on {url}");

                if (audioInputState.IsInitialized)
                {
                    ((IAudioInput)input).SetAudioDevice(audioInputState.DeviceName, audioInputState.Gain);
                }

                // address is written before the input starts, so it holds url even when the start
                // throws.
                this.address = url;
                await input.StartAsync(url);

                await logger.LogAsync("start success");

                // Summary shows the output resolution, while the input was locked to the source
                // resolution.
                this.resolution = $"{Channel?.Output?.Resolution.Width}x{Channel?.Output?.Resolution.Height}";

                IsStarted = true;
            }
            catch
            {
                // The URL is added to the logged message only outside Release deployments.
                var message = "Unable to connect to peer.";
                if (Deploy.GetDeploymentEnvironment() != SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments.Release)
                {
                    message += $"\n{url}";
                }
                await logger.LogAsync(message);

                IsStarted = false;
            }
        }

        /// <summary>
        /// Starts the RTMP input on the user-entered Address, with no channel or access code
        /// involved. If there is no RTMP input, input is null, and the resulting exception is
        /// caught like any other failed start.
        /// </summary>
        public async Task StartOneTimeAsync()
        {
            IsStarted = null;
            try
            {
                input = streamInputs.FirstOrDefault(s => s.TransmissionType == TransmissionTypes.RTMP);
                await input.StartAsync(Address);

                Summary = "One-Time Stream";
                Summary += $"\nAddress: {Address}";
            }
            catch
            {
                IsStarted = false;
                return;
            }

            IsStarted = true;
        }

        /// <summary>
        /// Chooses the input by the channel's transmission type and falls back to RTMP when there
        /// is no match, such as after a one-time stream. If neither is found it only logs, and
        /// IsStarted stays unchanged.
        /// </summary>
        public async Task StopAsync()
        {
            AccessCode = string.Empty;

            var input = streamInputs.FirstOrDefault(s => s.TransmissionType == Channel?.Output?.TransmissionType);
            if (input == null)
            {
                await logger.LogAsync("Probably a one-time presentation");
                input = streamInputs.FirstOrDefault(s => s.TransmissionType == TransmissionTypes.RTMP);
            }

            if (input == null)
            {
                await logger.LogAsync("Stop called, couldn't find input");
                return;
            }

            await logger.LogAsync($"Stop called on {input.GetAddress() ?? "Unknown"}");

            IsStarted = null;
            await logger.LogAsync("stopping is start null");
            await input.StopAsync();
            IsStarted = false;
            await logger.LogAsync("stopped");


            var selected = SelectedPresentation;
            var chan = Channel;

            // The selection is cleared before the refresh, and the steps below then restore it by
            // presentation Id and channel name.
            SelectedPresentation = null;

            await RefreshPresentationSourceAsync();

            if (selected == null || chan == null)
                return;

            if (PresentationSources.Any(ps => ps.Presentation.Id == selected.Presentation.Id))
            {
                SelectedPresentation = PresentationSources.First(ps => ps.Presentation.Id == selected.Presentation.Id);
            }

            if (SelectedPresentation != null)
            {
                if (SelectedPresentation.Channels.Any(cs => cs.Name == chan.Name))
                {
                    Channel = SelectedPresentation.Channels.First(cs => cs.Name == chan.Name);
                }
            }
        }

        public override string ToString() => "Presentation";

        /// <summary>
        /// e is the new gain. It is ignored unless the stream is started and the audio state is
        /// initialized, and the cast expects input to be an IAudioInput.
        /// </summary>
        private void AudioInputState_GainChanged(object sender, int e)
        {
            if (IsStarted == true && audioInputState.IsInitialized)
                ((IAudioInput)input).SetAudioGain(e);
        }

        /// <summary>
        /// The sender is cast to IStreamInput to log its address, and then the event is relayed
        /// with this view model as sender.
        /// </summary>
        private async void Input_Connected(object? sender, EventArgs e)
        {

            await logger.LogAsync($"Cloud input connected {((IStreamInput)sender).GetAddress() ?? "Unknown"}");

            Connected?.Invoke(this, e);
        }

        private async void Input_Disconnected(object? sender, EventArgs e)
        {
            // Clearing AccessCode makes the PropertyChanged handler set IsValidAccessCode false,
            // because length 0 is not 6. That disables StartCmd unless IgnoreAccessCode is true.
            AccessCode = string.Empty;

            await logger.LogAsync($"Cloud input disconnected {((IStreamInput)sender).GetAddress() ?? "Unknown"}");

            Disconnected?.Invoke(this, e);
        }

        /// <summary>
        /// Decides whether a peer identity is too old for room addressing. Only a leading
        /// major.minor.patch is parsed, so "4.8.0-beta" is read as 4.8.0 while the full string is
        /// still checked for "beta". A version that doesn't match, or 0.0.0, counts as not old.
        /// </summary>
        private static bool IsOld(string type, string version)
        {
            Regex versionRegex = new(@"^(\d+)\.(\d+)\.(\d+)");

            var match = versionRegex.Match(version);
            if (!match.Success)
                return false;

            var appVersion = new Version(match.Value);
            if (appVersion == new Version(0, 0, 0))
                return false;

            // Type checks are case-insensitive substring matches tried in this order, so a type
            // holding both "drametix" and "dvr" uses the drametix rule. Types matching none of the
            // three are never old.
            if (type.Contains("drametix", StringComparison.CurrentCultureIgnoreCase))
            {
                // For example, "4.7.9" and "4.8.0-beta" are old, while "4.8.0" and "4.8.1-beta"
                // are not.
                if (appVersion < new Version(4, 8, 0)
                    || appVersion == new Version(4, 8, 0) && version.Contains("beta", StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            else if (type.Contains("stream", StringComparison.CurrentCultureIgnoreCase))
            {
                // For example, "4.2.9" is old and "4.3.0" is not.
                if (appVersion < new Version(4, 3, 0))
                {
                    return true;
                }
            }
            else if (type.Contains("dvr", StringComparison.CurrentCultureIgnoreCase))
            {
                // For example, "7.12.5" is old and "7.13.0" is not.
                if (appVersion < new Version(7, 13, 0))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion Methods
    }
}
