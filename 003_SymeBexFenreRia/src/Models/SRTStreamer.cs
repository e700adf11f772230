/*
 * Holds SRT output settings as an observable object and, on start, builds a Medialooks writer from
 * them and attaches it to the given plugin. Writer events drive the connection state: an
 * "error-abort" marks the link lost and retries ObjectStart every 3 seconds, and a later "start"
 * reports Connected only after 12 seconds pass without another abort. Only StartAsync creates the
 * writer, so it has to run before StopAsync. The int constructor, used by the IoC container, is
 * the only one that probes for H.265 and wires the timers.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Medialooks;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SymeBex.FenreRia.Models
{
    public class SRTStreamer : ObservableObject, IOutputStreamer
    {
        private int audioBitrate = 64;
        private int bitRate = 256;
        private string encoder;
        private int inputbw = 128 * 1024;
        private bool isInputBWEnabled;
        private bool isOverheadEnabled;
        private bool isStarted;
        private int latency = 1;
        private int lossMaxTTL;
        /// <summary>
        /// Set by "error-abort" and cleared only when the 12-second timer elapses; while set, a
        /// "start" event waits for that timer instead of reporting Connected at once.
        /// </summary>
        private bool lostConnection;
        private int overhead = 25;
        private IMPlugins plugin;

        private RelayCommand<int>? setLatencyCmd;

        private MWriterClass writer;

        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        /// <summary>
        /// One-shot: a reconnection counts only if this 12 s wait ends with no new abort, which
        /// stops it.
        /// </summary>
        private readonly Timer reconnectedTimer = new Timer(TimeSpan.FromSeconds(12).TotalMilliseconds) { AutoReset = false };
        /// <summary>
        /// Repeats every 3 s, calling ObjectStart again until a "start" event stops it.
        /// </summary>
        private readonly Timer reconnectionTimer = new Timer(TimeSpan.FromSeconds(3).TotalMilliseconds);
        
        [JsonIgnore]
        public IEnumerable<string> Encoders { get; } = new[] { "mpeg4" };

        public event EventHandler? Connected;

        public event EventHandler? Disconnected;

        public event EventHandler<string>? Error;

        public event EventHandler<bool>? IsStartedChanged;

        public event EventHandler<string>? Warning;

        public int AudioBitrate
        {
            get => audioBitrate;
            set => Set(ref audioBitrate, value);
        }

        public int BitRate
        {
            get => bitRate;
            set => Set(ref bitRate, value);
        }

        public string Encoder
        {
            get => encoder;
            set
            {
                // Values not in Encoders fall back to the first entry, "mpeg4"; "n265" is rejected
                // when the H.265 probe failed.
                if (Encoders.Contains(value))
                    Set(ref encoder, value);
                else
                    Set(ref encoder, Encoders.FirstOrDefault());
            }
        }

        public int InputBW
        {
            get => inputbw;
            set => Set(ref inputbw, value);
        }

        public bool IsInputBWEnabled
        {
            get => isInputBWEnabled;
            set => Set(ref isInputBWEnabled, value);
        }

        public bool IsOverheadEnabled
        {
            get => isOverheadEnabled;
            set => Set(ref isOverheadEnabled, value);
        }

        public bool IsStarted
        {
            get => isStarted;
            private set
            {
                // Set returns false when the value is unchanged, so IsStartedChanged fires only on
                // a real change.
                if (!Set(ref isStarted, value))
                    return;

                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public int Latency
        {
            get => latency;
            set => Set(ref latency, value);
        }

        public int LossMaxTTL
        {
            get => lossMaxTTL;
            set => Set(ref lossMaxTTL, value);
        }

        public int Overhead
        {
            get => overhead;
            set => Set(ref overhead, value);
        }

        [JsonIgnore]
        public RelayCommand<int> SetLatencyCmd =>
            setLatencyCmd ?? (setLatencyCmd = new RelayCommand<int>(l =>
            {
                Latency = l;
            }));

        [JsonIgnore]
        public TransmissionTypes TransmissionType => TransmissionTypes.Subscription;

        public string TypeDescription => "Deliverable Quality";

        [JsonConstructor]
        public SRTStreamer()
        {
        }

        /// <summary>
        /// Encoders gains "n265" only when the probe finds an NVEnc H.265 encoder, and Last makes
        /// it the default; otherwise the default is "mpeg4".
        /// </summary>
        [PreferredConstructor]
        public SRTStreamer(int bunk)
        {
            if (CanEncodeH265())
                Encoders = new[] { "mpeg4", "n265" };

            encoder = Encoders.Last();
            reconnectionTimer.Elapsed += ReconnectionTimer_Elapsed;
            reconnectedTimer.Elapsed += ReconnectedTimer_Elapsed;
        }

        public void PropsGet(string propertyName, out string value)
        {
            // A missing key leaves value null.
            properties.TryGetValue(propertyName, out value);
        }

        public void PropsSet(string propertyName, string value)
        {
            properties.Update(propertyName, value);
        }

        public Task StartAsync(IMPlugins plugin)
        {
            return Task.Run(() =>
            {
                // Kept so the reconnection timer can restart the writer with the same plugin.
                this.plugin = plugin;

                writer = new MWriterClass();
                writer.OnEvent += Writer_OnEventSafe;

                writer.ConfigSet("format::ip", writer.ConfigIPGetStr("ip-srt:prf=lr::mpegts:o=0"), out IMAttributes attributes);
                // Latency 0 or below sends the no-latency flag as "1"; the latency sent is Latency
                // * 100, so the default 1 sends 100 and SetLatencyCmd(5) leads to 500 on the next
                // start.
                attributes.ValSet("srtcaller::nolatency", (Latency <= 0 ? "1" : "0").ToM_VARIANT());
                attributes.ValSet("latency", (Latency * 100).ToM_VARIANT());
                attributes.ValSet("bitrate", BitRate.ToM_VARIANT());
                attributes.ValSet("audio-bitrate", AudioBitrate.ToM_VARIANT());
                attributes.ValSet("e:v", Encoder.ToM_VARIANT());

                attributes.ValSet("overhead", Overhead.ToM_VARIANT());
                // loss_ttl is sent only when positive, so 0 leaves it unset.
                if (LossMaxTTL > 0)
                    attributes.ValSet("loss_ttl", LossMaxTTL.ToM_VARIANT());

                // Stored properties are applied after the format settings; keys starting with
                // "soldenia:" stay local and are never sent.
                ApplyWriterProps();

                writer.OutputSet(0, $"bs://{Guid.NewGuid()}");
                writer.TimeUpdateInterval = 100;

                writer.ObjectStart(plugin);

                IsStarted = true;
            });
        }

        public Task StopAsync()
        {
            return Task.Run(() =>
            {
                // Timers stop before the writer so a pending retry cannot restart it after
                // ObjectStop.
                reconnectionTimer.Stop();
                reconnectedTimer.Stop();

                writer.ObjectStop(null);

                IsStarted = false;
            });
        }

        /// <summary>
        /// Builds a throwaway writer, selects the automatic format and lists its video encoder
        /// names; true when any contains "NVEnc H.265". Any exception counts as false, and the
        /// writer is released in every case.
        /// </summary>
        private static bool CanEncodeH265()
        {
            string encoder;
            var writer = new MWriterClass();

            try
            {
                // Initialize Auto settings
                writer.ConfigSet("format", "Auto Select", out _);

                // Look at available video encoders
                writer.ConfigGetCount("format::video", out var count);
                var encoders = new List<string>();

                for (int i = 0; i < count; i++)
                {
                    writer.ConfigGetByIndex("format::video", i, out encoder);
                    encoders.Add(encoder);
                }

                if (encoders.Any(e => e.Contains("NVEnc H.265")))
                    return true;
            }
            catch { }// Ignore exceptions and pretend they don't exist
            finally
            {
                MedialooksFrameConverter.ReleaseComObj(writer);
            }

            return false;
        }

        /// <summary>
        /// Writes to the writer made in StartAsync, so values given to PropsSet later take effect
        /// only on the next start.
        /// </summary>
        private void ApplyWriterProps()
        {
            foreach (var prop in properties)
            {
                if (!prop.Key.StartsWith("soldenia:", StringComparison.InvariantCultureIgnoreCase))
                    writer.PropsSet(prop.Key, prop.Value);
            }
        }

        private void ReconnectedTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            lostConnection = false;

            IsStarted = true;
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each call retries ObjectStart with the plugin saved by StartAsync.
        /// </summary>
        private void ReconnectionTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            writer.ObjectStart(plugin);
        }

        /// <summary>
        /// Example: an abort at 0 s brings retries at 3 s and 6 s; a "start" at 6 s stops the
        /// retries and begins the 12 s wait, so Connected is raised at 18 s if no abort arrives
        /// meanwhile. A start with no earlier loss reports Connected at once.
        /// </summary>
        private void Writer_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            if (bsEventName == "error-abort")
            {
                lostConnection = true;

                reconnectedTimer.Stop();

                IsStarted = false;

                Disconnected?.Invoke(this, EventArgs.Empty);

                reconnectionTimer.Start();
            }

            if (bsEventName == "start")
            {
                if (lostConnection)
                {
                    reconnectedTimer.Start();
                }
                else
                {
                    IsStarted = true;
                    Connected?.Invoke(this, EventArgs.Empty);
                }

                reconnectionTimer.Stop();
            }

            // The event object is released after every event, whatever its name.
            MedialooksFrameConverter.ReleaseComObj(pEventObject);
        }
    }
}
