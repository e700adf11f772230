/*
 * Wraps a WebRTC plugin as an output streamer that logs in to a stored address. PropsSet and
 * PropsGet keep names with the "soldenia:" prefix, such as the address and audio flag, in a local
 * dictionary and forward all others to the plugin. StartAsync adds the plugin to the given
 * IMPlugins chain, pushes audio, bitrate and encoder settings, then logs in on the thread pool and
 * sets IsStarted. On an abort or disconnect event the handler logs out, removes the plugin, raises
 * Disconnected and starts reconnectionTimer; ReconnectionTimer_Elapsed repeats StartAsync with the
 * last plugin, and a logged_in event stops the timer.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.Core.Services;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Medialooks;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using ILogger = SoldeNia.WPF.Infrastructure.Logging.ILogger;

namespace SymeBex.FenreRia.Models
{
    public partial class SoldeNiaWebRTCOutput : ObservableObject, IOutputStreamer
    {
        private readonly ILogger logger;
        /// <summary>
        /// Keys are stored without the "soldenia:" prefix, e.g. "address" and "audio", which
        /// StartAsync reads back.
        /// </summary>
        private readonly Dictionary<string, string> properties;
        private readonly Timer reconnectionTimer;
        private readonly MWebRTC_PluginClass webRtc;
        private int bitRate;
        private string encoder;
        private bool isStarted;
        private IMPlugins? plugin;

        [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
        [JsonConstructor]
        public SoldeNiaWebRTCOutput(MWebRTC_PluginClass webRtc) : this(webRtc, new FileLoggingService(new(@"./log/SoldeNiaWebRTCOutput.log"), true))
        {
        }

        public event EventHandler? Connected;

        public event EventHandler? Disconnected;

        public event EventHandler<string>? Error;

        public event EventHandler<bool>? IsStartedChanged;

        public event EventHandler<string>? Warning;

        /// <summary>
        /// In kbit/s: StartAsync sends 4000 as "4000k".
        /// </summary>
        public int BitRate
        {
            get
            {
                return bitRate;
            }
            set
            {
                Set<int>(nameof(BitRate), ref bitRate, value);
            }
        }

        public string Encoder
        {
            get
            {
                return encoder;
            }
            set
            {
                Set<string>(nameof(Encoder), ref encoder, value);
            }
        }

        [JsonIgnore]
        public IEnumerable<string> Encoders
        {
            get
            {
                // These names are sent lowercased as the plugin's video_encoder.
                return ["vp9", "gpu_h264", "h264"];
            }
        }

        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
            private set
            {
                // Set returns false when the value is unchanged, so IsStartedChanged fires only on
                // a real change.
                if (!Set(nameof(IsStarted), ref isStarted, value)) return;
                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public int Latency { get; set; }

        [JsonIgnore]
        public RelayCommand<int> SetLatencyCmd
        {
            get
            {
                return new RelayCommand<int>((_) =>
                {
                }, false);
            }
        }

        [JsonIgnore]
        public TransmissionTypes TransmissionType
        {
            get
            {
                return TransmissionTypes.WebRtc;
            }
        }

        public string TypeDescription
        {
            get
            {
                return "Situational Awareness";
            }
        }

        /// <summary>
        /// Names with the "soldenia:" prefix (checked case-insensitively) are read from the local
        /// dictionary; all others go to the WebRTC plugin. An unknown local key gives an empty
        /// string.
        /// </summary>
        public void PropsGet(string propertyName, out string value)
        {
            value = string.Empty;
            // A limit of 2 keeps later colons in the key, so "soldenia:a:b" reads local key "a:b";
            // the prefix is compared lowercased, so "SoldeNia:address" is local too.
            var parts = propertyName.Split(":", 2);
            if (parts == null)
            {
                throw new ArgumentNullException(nameof(propertyName));
            }
            if (parts.FirstOrDefault()!.ToLower() != "soldenia")
            {
                webRtc.PropsGet(propertyName, out value);
                return;
            }
            propertyName = parts[1];
            if (properties.ContainsKey(propertyName))
            {
                value = properties[propertyName];
            }
        }

        /// <summary>
        /// Empty values are rejected; names with the "soldenia:" prefix are stored locally, all
        /// others are passed to the plugin.
        /// </summary>
        public void PropsSet(string propertyName, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(nameof(value));
            }
            var parts = propertyName?.Split(":", 2);
            if (parts == null || !parts.Any())
            {
                throw new ArgumentNullException(nameof(propertyName));
            }
            if (parts.FirstOrDefault()!.ToLower() != "soldenia")
            {
                webRtc.PropsSet(propertyName, value);
                return;
            }
            propertyName = parts[1];
            properties.Update(propertyName, value);
        }

        /// <summary>
        /// Settings are applied synchronously and only the login runs on the thread pool; the
        /// returned task faults if the login throws.
        /// </summary>
        public Task StartAsync(IMPlugins? plugin)
        {
            this.plugin = plugin;
            // A null plugin only writes an informational event log entry and returns a completed
            // task, leaving IsStarted unchanged.
            if (plugin == null)
            {
                EventLogService.WriteEntry("SoldeNiaWebRTCOutput", "Unable to stream out a WebRTC input. Feature coming soon. Please contact support@vendor.example", EventLogEntryType.Information, 1);
                return Task.CompletedTask;
            }
            try
            {
                // The plugin is added, then reordered; an InvalidComObjectException here is
                // rethrown wrapped, before any login.
                plugin.PluginsAdd(webRtc, 0);
                plugin.PluginsReorder(webRtc, -1);
            }
            catch (InvalidComObjectException comE)
            {
                throw new Exception("Failed to add webRtc plugin to IMPlugins object.\n" + comE.Message, comE);
            }
            PropsGet("soldenia:address", out var address);
            PropsGet("soldenia:audio", out var enableAudio);
            // The audio flag is sent only when one is stored, so otherwise the plugin keeps its
            // own setting.
            if (!string.IsNullOrEmpty(enableAudio))
            {
                webRtc.PropsSet("enable_audio", enableAudio);
            }
            webRtc.PropsSet("video_bitrate", BitRate.ToString() + "k");
            webRtc.PropsSet("video_encoder", Encoder.ToLower());

            // BitRate is in kbit/s, so 5000 matches the 5 Mbps in the warning: 4000 with gpu_h264
            // warns, 5000 does not.
            if (Encoder == "gpu_h264" && BitRate < 5000)
            {
                Warning?.Invoke(this, "Using the gpu_h264 encoder at less than 5Mbps may result in artifacting.");
            }

            return Task.Run(() =>
            {
                try
                {
                    logger.LogAsync("login: " + address);
                    // Logs in with the locally stored address; the returned token is not kept.
                    webRtc.Login(address, string.Empty, out var token);
                    logger.LogAsync("success: " + address);
                    IsStarted = true;
                }
                catch (Exception ex)
                {
                    logger.LogAsync("fail: " + ex.Message);
                    IsStarted = false;
                    throw;
                }
            });
        }

        public async Task StopAsync()
        {
            // The timer is stopped first so no further tick starts a login while this logs out.
            reconnectionTimer.Stop();
            await Task.Run(async () =>
            {
                IsStarted = false;
                await logger.LogAsync("logout");
                webRtc.Logout();
                EventLogService.WriteEntry("SoldeNia:SoldeNiaWebRTCOutput", "Logged out of WebRTC streamer", EventLogEntryType.Information, 1);
                plugin?.PluginsRemove(webRtc);
            });
        }

        /// <summary>
        /// Every exception is caught here because nothing awaits an async void timer handler.
        /// </summary>
        private async void ReconnectionTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            PropsGet("soldenia:address", out var address); // This will hold your IP address;
            try
            {
                // Re-runs the full start against the last plugin given to StartAsync; awaiting
                // throws any login failure into the catch below.
                var task = this.StartAsync();
                await task;
                if (task.Exception != null)
                {
                    throw task.Exception;
                }
            }
            catch (Exception ex)
            {
                logger.LogAsync("fail: " + ex.Message);
            }
        }

        private Task StartAsync() => StartAsync(this.plugin);

        private async void WebRtc_OnEventSafe(string sChannelID, string sEventName, string sEventParam, object pEventObject)
        {
            // Every event is logged; while stopped, handling ends after this line.
            logger.LogAsync($"Information: {sChannelID} {sEventName} {sEventParam}");
            if (!IsStarted)
            {
                return;
            }
            // "error-abort" or any name containing "disconnected", in any case, tears the session
            // down off the event thread, raises Disconnected and starts reconnection; IsStarted
            // stays true, so later events are still handled.
            if (sEventName == "error-abort" || sEventName.ToLower().Contains("disconnected"))
            {
                await Task.Run(() =>
                {
                    webRtc.Logout();
                    plugin?.PluginsRemove(webRtc);
                });
                Disconnected?.Invoke(this, EventArgs.Empty);
                reconnectionTimer.Start();
            }
            if (sEventName == "logged_in")
            {
                // A logged_in event ends reconnection: Connected is raised and the timer stops.
                Connected?.Invoke(this, EventArgs.Empty);
                reconnectionTimer.Stop();
            }
            MedialooksFrameConverter.ReleaseComObj(pEventObject);
        }
    }
}
