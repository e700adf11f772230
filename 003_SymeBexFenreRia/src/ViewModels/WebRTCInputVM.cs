/*
 * Sets up a live source for WebRTC from a single URL and tracks whether it runs with a three-state
 * flag: null while starting, then true or false. Start splits the URL into a signaling server and
 * a channel, sets the video and audio devices, awaits the source's start and records the outcome,
 * logging any failure instead of throwing. Summary is rebuilt from the URL and the last known
 * resolution whenever some other property changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.EventLogs;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;

namespace SymeBex.FenreRia.ViewModels
{
    public class WebRTCInputVM : ObservableObject, IPreviewInputVM
    {
        private readonly ILiveSource webRTC;

        private string resolution;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private string summary;
        private string url;

        /// <summary>
        /// Starts as false, which lets StartCmd run.
        /// </summary>
        private bool? isStarted = false;
        [JsonConstructor]
        public WebRTCInputVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public WebRTCInputVM(int id, ILiveSource live, PathGeometry icon) : this(id)
        {
            webRTC = live;
            Icon = icon;
            webRTC.IsStartedChanged += WebRTC_IsStartedChanged;
            // Skipping Summary's own change keeps this handler from triggering itself without end.
            PropertyChanged += (_, e) =>
            {
                if(e.PropertyName != "Summary")
                { 
                    string output = "Url: " + Url;
                    output += "\nResolution: " + resolution;
                    Summary = output;
                }
            };
        }

        public event EventHandler<bool?>? IsStartedChanged;

        public PathGeometry Icon { get; }
        [PrimaryKey]
        public int Id { get; }
        [JsonIgnore]
        public string InputType => ToString();
        [Savable]
        public bool? IsStarted { 
            get => isStarted;
            set
            {
                if(Set(nameof(IsStarted), ref isStarted, value))
                {
                    IsStartedChanged?.Invoke(this, value);
                }
            }
        }
        /// <summary>
        /// Start runs on the thread pool without being awaited; while IsStarted is null, neither
        /// command can run.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd
        { get =>
                startCmd ?? (startCmd = new RelayCommand(
                () => Task.Run(() => Start(Url)),
                () => IsStarted == false));
        }
        [JsonIgnore]
        public RelayCommand StopCmd
        { get =>
                stopCmd ?? (stopCmd = new RelayCommand(async () => await Stop(),
                () => IsStarted == true));
        }
        public string Summary { 
            get => summary;
            private set => Set(nameof(Summary), ref summary, value);
        }
        [Savable]
        public string Url { 
            get => url;
            set => Set(nameof(Url), ref url, value);
        }

        public Task ActivateAsync()
        {
            return StartAsync();
        }

        /// <summary>
        /// Starts only when the clone was running; a clone that is not running does not stop this
        /// input.
        /// </summary>
        public async Task ApplySettings(WebRTCInputVM clone)
        {
            Url = clone.Url;
            if (clone.IsStarted == true)
            {
                await StartAsync();
            }
        }

        public System.Drawing.Size GetResolution() => webRTC.GetResolution();

        public async Task Start(string url)
        {
            // Null marks the start as in progress, which disables both commands.
            IsStarted = null;
            try
            {
                (string domain, string publisher) = BreakUrl(url);

                webRTC.DeviceSet("video", "WebRTC", $"signaling_server={domain}");
                webRTC.DeviceSet("video::line-in", publisher, string.Empty);
                webRTC.DeviceSet("audio", "WebRTC", string.Empty);

                await webRTC.StartAsync().ConfigureAwait(false);
                IsStarted = true;
            }
            catch (ArgumentException ex)
            {
                EventLogService.WriteEntry(ex.ToString() + "\n" + ex.InnerException?.ToString(), EventLogEntryType.Information, 1);
                IsStarted = false;
            }
            catch (Exception ex)
            {
                EventLogService.WriteEntry(ex.ToString() + "\n" + ex.InnerException?.ToString(), EventLogEntryType.Information, 1);
                IsStarted = false;
            }
        }

        public async Task StartAsync()
        {
            // Task.Run unwraps the task that Start returns, so this completes only when the start
            // attempt has finished.
            await Task.Run(() => Start(Url));
        }

        /// <summary>
        /// A failing stop propagates and leaves IsStarted unchanged.
        /// </summary>
        public async Task Stop()
        {
            await webRTC.StopAsync();
            IsStarted = false;
        }

        public async Task StopAsync()
        {
            await Task.Run(Stop);
        }

        public override string ToString()
        {
            return "WebRTC";
        }

        private static (string signalingServer, string channel) BreakUrl(string url)
        {
            var matches = Regex.Match(url, @"(https://.*/.*)/(.*)");

            if (matches.Success)
                return (matches.Groups[1].Value, matches.Groups[2].Value);

            throw new ArgumentException("Url is improperly formatted.");
        }

        /// <summary>
        /// The resolution is stored without a change notification, so it appears in Summary only
        /// when another property next changes, such as IsStarted.
        /// </summary>
        private void WebRTC_IsStartedChanged(object sender, bool? e)
        {
            Size res = GetResolution();
            resolution = $"{res.Width}x{res.Height}";
        }
    }
}
