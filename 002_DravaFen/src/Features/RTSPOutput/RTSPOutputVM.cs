/*
 * Publishes the program's live video as an RTSP stream and manages its start and stop state. The
 * constructor lists the host's IPv4 addresses, subscribes to every preview input's start and stop
 * events, and reads the server port from a YAML file. The Start and Stop commands set the user's
 * intent before acting. Input events and the writer's "error-abort" event then stop the stream
 * and, if that intent is still set, restart it. While active, the stream is held in one writer
 * object, which is closed, read for its state and released on Stop. Saved settings restore the
 * restart-on-open flag and can restart the stream when it was running.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MLPROXYLib;
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Medialooks;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;


namespace DravaFen.Features.RTSPOutput
{
    [Obfuscation(Exclude = true)]
    public partial class RTSPOutputVM : ObservableObject, ISetting, IId
    {
        /// <summary>
        /// Inputs whose IsStartedChanged events stop and restart this output; they are subscribed
        /// once, in the preferred constructor.
        /// </summary>
        private readonly IEnumerable<IPreviewInput> inputs;
        private readonly VideoScalingService scaler;
        private RelayCommand? copyCmd;
        private string encoder = "H.264";
        private double framerate;
        private bool? isStarted = false;
        private bool isRestartOnOpen;
        /// <summary>
        /// Defaults to 8554 and keeps that value when TryParsePort finds no file or no matching
        /// line.
        /// </summary>
        private int port = 8554;
        private System.Drawing.Size resolution;
        private IPreviewInput? scaledInput;
        private RelayCommand? startCmd;
        private string? streamAddress;
        private RelayCommand? stopCmd;
        /// <summary>
        /// The user's intent, set only by StartCmd and StopCmd; input events and writer errors read
        /// it to decide whether to start again.
        /// </summary>
        private bool userStarted;
        /// <summary>
        /// The running writer, or null after Stop; Stop closes and releases it before clearing this
        /// field.
        /// </summary>
        private MWriterClass? writer;

        /// <summary>
        /// Used for deserialized copies that only carry settings; inputs, scaler and IPAddresses
        /// stay null on this path.
        /// </summary>
        [JsonConstructor]
        public RTSPOutputVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public RTSPOutputVM(IEnumerable<IPreviewInput> inputs, VideoScalingService scaler, int id) : this(id)
        {
            this.inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
            this.scaler = scaler ?? throw new ArgumentNullException(nameof(scaler));
            // Keeps only IPv4 addresses; First throws InvalidOperationException if the host has
            // none.
            IPAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToList();

            IPAddress = IPAddresses.First();

            foreach (IPreviewInput? input in inputs)
            {
                // Every input gets the same handler, so any one input starting or stopping affects
                // this output.
                input.IsStartedChanged += Input_IsStartedChanged;
            }

            // The return value is ignored; on failure the default port stays in place.
            TryParsePort();
        }

        [JsonIgnore]
        public RelayCommand CopyCmd
        {
            get
            {
                // Any exception from setting the clipboard is swallowed, so a failed copy leaves
                // no message.
                copyCmd ??= new RelayCommand(() =>
                {
                    try
                    {
                        Clipboard.SetText(StreamAddress!);
                    }
                    catch
                    {
                    }
                });
                return copyCmd;
            }
        }
        [JsonIgnore]
        public string Encoder
        {
            get => encoder;
            set => Set(ref encoder, value);
        }
        [JsonIgnore]
        public IEnumerable<string> Encoders => new[] { "H.264", "mpeg4" };
        [JsonIgnore]
        public double Framerate
        {
            get => framerate;
            set => Set(ref framerate, value);
        }
        [PrimaryKey]
        public int Id { get; set; }
        [JsonIgnore]
        public IPAddress IPAddress { get; set; }
        [JsonIgnore]
        public List<IPAddress> IPAddresses { get; }
        public bool IsRestartOnOpen
        {
            get => isRestartOnOpen;
            set => Set(ref isRestartOnOpen, value);
        }

        /// <summary>
        /// Three states: true while running, false when stopped, and null while Stop is in
        /// progress.
        /// </summary>
        public bool? IsStarted
        {
            get => isStarted;
            set => Set(ref isStarted, value);
        }

        [JsonIgnore]
        public System.Drawing.Size Resolution
        {
            get => resolution;
            set => Set(ref resolution, value);
        }
        [JsonIgnore]
        public RelayCommand StartCmd
        {
            get
            {
                startCmd ??= new RelayCommand(() =>
                {
                    // The flag is set before Start so that later input events see that a restart
                    // is wanted.
                    userStarted = true;
                    Start();
                });
                return startCmd;
            }
        }

        [JsonIgnore]
        public RelayCommand StopCmd
        {
            get
            {
                stopCmd ??= new RelayCommand(() =>
                {
                    // Clearing the flag first stops input events and "error-abort" events from
                    // starting the stream again.
                    userStarted = false;
                    Stop();
                });
                return stopCmd;
            }
        }

        public string? StreamAddress
        {
            get => streamAddress;
            private set => Set(ref streamAddress, value);
        }

        public async Task ApplySettingsAsync(object clone)
        {
            // A clone of any other type is ignored, and nothing is applied.
            if (clone is not RTSPOutputVM clonedOutput)
            {
                return;
            }
            IsRestartOnOpen = clonedOutput.IsRestartOnOpen;

            // Restarts only if the saved state was running and restart-on-open is set; for
            // example, a saved true with the flag false leaves the stream stopped.
            if (clonedOutput.IsStarted.GetValueOrDefault() && IsRestartOnOpen)
            {
                Start();
            }
        }

        public async Task Stop()
        {
            await Task.Run(async () =>
            {
                // Null signals that the stop is in progress until the writer's state is read
                // below.
                IsStarted = null;
                if (writer == null)
                {
                    IsStarted = false;
                    return;
                }
                try
                {
                    // Errors while closing are ignored; the state read next decides what IsStarted
                    // reports.
                    writer.ObjectClose();
                }
                catch
                {

                }
                writer.ObjectStateGet(out eMState state);
                // IsStarted stays true only if the writer still reports eMS_Running after the
                // close.
                IsStarted = state == eMState.eMS_Running;
                // The COM object is released and the field cleared, so the next start works with a
                // new writer.
                MedialooksFrameConverter.ReleaseComObj(writer);
                writer = null;

                // The scaled input is stopped only after the writer no longer uses it.
                if (scaledInput != null)
                {
                    await scaledInput.StopAsync();
                }
            });

        }

        private void Input_IsStartedChanged(object? sender, bool? e)
        {
            // An input starting restarts the output only if the user started it. An input stopping
            // always stops the output but leaves userStarted set, so the output comes back when
            // the input does.
            if (e == true && userStarted)
            {
                Start();
            }
            if (e == false)
            {
                Stop();
            }
        }

        private bool TryParsePort()
        {
            // first get the port number
            // The same file App hands to the server it starts, in the program's folder.
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Utilities", "rtsp-simple-server.yml");
            if (!File.Exists(configPath))
            {
                return false;
            }
            string configContents = File.ReadAllText(configPath);

            // Matches a line such as "rtspAddress: :8554", capturing 8554; a host before the colon
            // would not match.
            var regex = new Regex(@"rtspAddress: :(\d+)");
            var match = regex.Match(configContents);
            if (!match.Success)
            {
                return false;
            }


            port = int.Parse(match.Groups[1].Value);
            return true;
        }

        private void Writer_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            // Any other event name is ignored apart from the release below.
            if (bsEventName == "error-abort")
            {
                // Dirty fix just to restart the mediastreamer instance to get the latest settings applied
                Task.Run(async () =>
                {
                    await Stop();
                    // A restart follows only if the user has not pressed Stop in the meantime.
                    if (userStarted)
                    {
                        Start();
                    }
                });
            }
            // Each event object is released, whatever the event name.
            MedialooksFrameConverter.ReleaseComObj(pEventObject);
        }
    }
}
