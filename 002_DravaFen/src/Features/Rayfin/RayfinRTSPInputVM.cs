/*
 * Manages a camera input that streams over RTSP from a Rayfin device. It turns a user-entered
 * serial number, IPv4 address or full RTSP URL into a stream address, checks the device over its
 * REST API, and then hands off to the base class's parameterless start. The quality presets and
 * the set-quality command change resolution, bitrate and codec, and the set-quality command posts
 * them to the camera's /rtsp/update endpoint and restarts the stream. GetConfigAsync reads the
 * camera's current RTSP settings and software versions back into the same properties, while buffer
 * bounds are seeded from player file properties and turned into Parameters by a PropertyChanged
 * handler.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using DravaFen.Services;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.EthernetInput;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SymeBex.FenreRia.Models;

namespace DravaFen.Features.Rayfin
{
    [Obfuscation(Exclude = true)]
    public class RayfinRTSPInputVM : MPLinkInputVM, ISetting, IId
    {
        /// <summary>
        /// The buffer values read at construction; the PropertyChanged handler compares against
        /// them to tell whether the user has changed the buffer bounds.
        /// </summary>
        private readonly double defaultBufferMax;
        private readonly double defaultBufferMin;
        private readonly MPLink mpLink;
        private readonly RayfinRentalAssets? rayfinRentalAssets;
        private double bufferMax, bufferMin;
        /// <summary>
        /// Only "H265" or "H264" is expected here; both are compared lowercased when posted to the
        /// camera.
        /// </summary>
        private string selectedEncoder = "H265";
        private RelayCommand? connectCmd;
        private RelayCommand highCmd, lowCmd, mediumCmd, restartRtspCmd;
        private int rTSPBitrate;
        private string? rTSPEncoder;
        private string rtspResolution;
        private RelayCommand setQualityCmd;
        private RelayCommand ultraCmd;
        [JsonIgnore]
        public IEnumerable<string> Encoders { get; } = new string[] { "H265", "H264" };
        private readonly RestHelper restHelper;
        /// <summary>
        /// Used by the JSON serializer. The readonly service fields and the buffer defaults are not
        /// assigned on this path.
        /// </summary>
        [JsonConstructor]
        public RayfinRTSPInputVM(int id) : base(id)
        {
        }

        [PreferredConstructor]
        public RayfinRTSPInputVM(int id, MPLink mpLink, RestHelper restHelper, IDialogService dialog, ILogger logger, RayfinRentalAssets rayfinRentalAssets, IDispatcher dispatcher, AudioInputState audioInputState)
            : base(id, mpLink, dialog, logger, dispatcher, audioInputState)
        {
            this.mpLink = mpLink;
            this.restHelper = restHelper;
            this.rayfinRentalAssets = rayfinRentalAssets;
            // Falls back to a null icon when no resource of that key exists, because of the "as"
            // cast.
            Icon = Application.Current.TryFindResource("Aperture") as PathGeometry;
            SelectedEncoder = Encoders.FirstOrDefault();
            defaultBufferMin = GetBufferProp("network.buffer_min");
            defaultBufferMax = GetBufferProp("network.buffer_max");
            // The backing fields are written directly, and the handler is attached only
            // afterwards. Seeding the defaults therefore raises no change event and leaves
            // Parameters untouched.
            bufferMin = defaultBufferMin;
            bufferMax = defaultBufferMax;
            PropertyChanged += RayfinRTSPInputVM_PropertyChanged;
        }

        public double BufferMax { get => bufferMax; set => Set(nameof(BufferMax), ref bufferMax, value); }

        public double BufferMin { get => bufferMin; set => Set(nameof(BufferMin), ref bufferMin, value); }
        [JsonIgnore]
        public RelayCommand ConnectCmd
        {
            // CanExecute is true only when IsStarted is exactly false, so the command stays
            // disabled both while connecting (null) and once the input has started (true).
            get => connectCmd ?? (connectCmd = new RelayCommand(async () =>
                  await StartAsync(UserEnteredAddress).ConfigureAwait(false), () => IsStarted == false));
        }

        [JsonIgnore]
        public RelayCommand HighCmd
        {
            // Each preset pairs a resolution string with a bitrate value, and these are the same
            // two fields that SetQualityCmd posts to the camera.
            get => highCmd ?? (highCmd = new RelayCommand(() => { SelectResolution("1920x1080"); RTSPBitrate = 10000; }));
        }

        [JsonIgnore]
        public RelayCommand LowCmd
        {
            get => lowCmd ?? (lowCmd = new RelayCommand(() => { SelectResolution("720x480"); RTSPBitrate = 1000; }));
        }

        [JsonIgnore]
        public RelayCommand MediumCmd
        {
            get => mediumCmd ?? (mediumCmd = new RelayCommand(() => { SelectResolution("1280x720"); RTSPBitrate = 5000; }));
        }

        [JsonIgnore]
        public RelayCommand RestartRtspCmd
        {
            // Restarting means stopping and then starting again through the base class's
            // parameterless start, with no change of address.
            get => restartRtspCmd ?? (restartRtspCmd = new RelayCommand(async () => { await StopAsync(); await StartAsync(); }));
        }

        [JsonIgnore]
        public int RTSPBitrate { get => rTSPBitrate; set => Set(nameof(RTSPBitrate), ref rTSPBitrate, value); }

        [JsonIgnore]
        public string? RTSPEncoder { get => rTSPEncoder; set => Set(nameof(RTSPEncoder), ref rTSPEncoder, value); }

        [JsonIgnore]
        public string RtspResolution
        {
            get => rtspResolution;
            set
            {
                Set(nameof(RtspResolution), ref rtspResolution, value);
                // SelectResolution receives the value that has just been stored, so the two
                // settings stay in step whenever the bound string changes.
                SelectResolution(rtspResolution);
            }
        }
        public string SelectedEncoder
        {
            get => selectedEncoder;
            set => Set(nameof(SelectedEncoder), ref selectedEncoder, value);
        }
        [JsonIgnore]
        public RelayCommand SetQualityCmd
        {
            // Before posting, a warning is shown if H265 is chosen while the decoder label names
            // an H264-only decoder. The warning does not stop the update.
            get => setQualityCmd ?? new RelayCommand(async () =>
            {
                if (SelectedEncoder.ToLower() == "h265")
                {
                    if (SelectedDecoder == "Nvidia (H264 only)" || SelectedDecoder == "QuickSync (H264 only)")
                        dialog.ShowDialog("It does not appear that your graphics card is capable of decoding video with the selected settings. Please set the Rayfin's encoder to one that is supported by your gpu or contact support@example.com for a list of GPU's recommended for your use-case.");
                }

                // The codec that gets posted is the one chosen in RTSPEncoder, lowercased; with none
                // chosen the previous SelectedEncoder is kept.
                SelectedEncoder = RTSPEncoder ?? SelectedEncoder;
                // For example, at 1920x1080 with a bitrate of 10000 and H265 selected, this
                // serializes to {"Resolution":"1920x1080","Bitrate":"10000","VideoCodec":"h265"},
                // with every value as a string.
                var data = new Dictionary<string, string>
                {
                    { "Resolution", $"{SelectedResolution.Value.Width}x{SelectedResolution.Value.Height}"},
                    { "Bitrate", RTSPBitrate.ToString()},
                    { "VideoCodec", SelectedEncoder.ToLower()}
                };
                // The post waits up to 10000 ms. The stream is then restarted so that the new
                // encoder settings take effect.
                await restHelper.RestPostAsync("/rtsp/update", new StringContent(JsonSerializer.Serialize(data)), 10000);
                await StopAsync();
                await StartAsync();
            });
        }

        [JsonIgnore]
        public RelayCommand UltraCmd
        {
            get => ultraCmd ?? (ultraCmd = new RelayCommand(() => { SelectResolution("3840x2160"); RTSPBitrate = 25000; }));
        }
        public Task ApplySettingsAsync(object clone)
        {
            // A clone of any other type throws InvalidCastException here.
            return ApplySettingsAsync((RayfinRTSPInputVM)clone);
        }

        public async Task GetConfigAsync()
        {
            // A null address makes the private overload use the RestHelper instance's own target
            // rather than an explicit IP.
            await GetConfigAsync(null);
        }      
        public override async Task StartAsync(string address)
        {
            IPAddress ip = null;
            CameraName = null;
            // IsStarted set to null marks the "connecting" state, which also keeps ConnectCmd
            // disabled until an outcome is recorded.
            IsStarted = null;
            if (IsValidRayfinRTSPAddress(address, out ip) && ip != null)
            {
                RTSPAddress = address;
            }
            else
            {
                if (!IsValidIPv4Address(address, out ip))
                {
                    try
                    {
                        // Input that is not an IPv4 address is treated as a serial number. It is
                        // turned into a host name unless it already starts with "subcrayfin", and
                        // the first resolved address is then used.
                        if (!address.ToLower().StartsWith("subcrayfin")) address = "SoldeNiaRayfin" + address;
                        var host = await Dns.GetHostEntryAsync(address);
                        ip = host.AddressList.First();
                    }
                    catch
                    {
                        dialog.Show("Invalid address (not a valid serial number or the specified rayfin doesn't exist)");
                        IsStarted = false;
                        return;
                    }
                }

                if (ip != null) IPAddress = ip.ToString();
                else
                {
                    if (!IsValidIPv4Address(address, out ip))
                    {
                        dialog.Show("Please enter a valid serial number or IPv4 address.");
                        return;
                    }
                    IPAddress = ip.ToString();
                }
                // The stream URL is always built on port 5540 with path /ch0, the same shape that
                // IsValidRayfinRTSPAddress accepts.
                RTSPAddress = "rtsp://" + IPAddress + ":5540/ch0";
            }

            // Probing /device/model (5000 ms timeout) separates two failures: no response at all
            // means a communication error, while a non-success status means the device is not a
            // supported Rayfin.
            HttpResponseMessage? message = await RestHelper.RestGetResponseAsync(ip, "/device/model", 5000);
            if(message == null || !message.IsSuccessStatusCode)
            {
                var msg = message == null ? "Error communicating with camera." : "Not a valid Rayfin camera or camera software is out of date.";
                dialog.Show(msg);
                IsStarted = false;
                return;
            }
            SelectedFramerate = "29.97";
            // The camera name is built from the serial number, and the licence check below depends
            // on that name.
            await GetCameraNameAsync(ip);
            // In rental-only mode, an unlicensed camera ends the attempt with IsStarted false.
            if (SKUService.AllowOnlyRentalAssets)
            {
                if (!rayfinRentalAssets.IsRayfinLicensed(CameraName))
                {
                    dialog.Show("Connection cannot be establish as Rayfin is unlicensed. Please contact support@example.com");
                    IsStarted = false;
                    return;
                }
            }
            await StartAsync();
        }
        public override String ToString()
        {
            return "Rayfin";
        }
        private async Task ApplySettingsAsync(RayfinRTSPInputVM clone)
        {
            RTSPAddress = clone.RTSPAddress;
            Parameters = clone.Parameters;
            CameraName = clone.CameraName;
            IPAddress = clone.IPAddress;
            // A null decoder on the clone keeps the current one. The other fields are copied as
            // they are, nulls included.
            SelectedDecoder = clone.SelectedDecoder ?? SelectedDecoder;
            IsLowLatencyMode = clone.IsLowLatencyMode;
            Transport = clone.Transport;
            SelectedFramerate = "29.97";
            // Only a clone that was fully started (true, not null) triggers a start.
            if (clone.IsStarted == true)
                await StartAsync();
        }

        private double GetBufferProp(string propName)
        {
            // The value is looked up under "file::" plus the property name. A missing or
            // non-numeric value gives 0.
            if (double.TryParse(mpLink.PropsGet("file::" + propName), out var value))
                return value;
            return 0d;
        }

        private async Task GetCameraNameAsync(IPAddress ip)
        {
            // With no IP the RestHelper instance's default target is queried; otherwise the static
            // overload addresses the given IP. In either case the name becomes "SoldeNiaRayfin: #"
            // followed by the serial.
            if (ip == null) this.CameraName = "SoldeNiaRayfin: #" + await restHelper.RestGetAsync<String>("/device/serialnumber", 10000);
            else this.CameraName = "SoldeNiaRayfin: #" + await RestHelper.RestGetAsync<String>(ip, "/device/serialnumber", 10000);
        }

        private async Task GetConfigAsync(IPAddress? ip)
        {
            Dictionary<string, string>? config = null;
            int retries = 1;
            while (config == null && retries <= 3)
            {
                try
                {
                    // The timeout grows with each try: 4000, 8000 and then 12000 ms, for at most
                    // three attempts.
                    if (ip == null) config = await restHelper.RestGetAsync<Dictionary<string, string>>("/rtsp/get", retries * 4000);
                    else config = await RestHelper.RestGetAsync<Dictionary<string, string>>(ip, "/rtsp/get", retries * 4000);
                }
                catch { }
                // After the first failed attempt the camera is pinged when an address was given. If
                // it does not answer, retrying stops and the error dialog below is shown.
                if (retries == 1 && config == null && ip != null)
                {
                    var reply = await (new Ping()).SendPingAsync(ip, 5000);
                    if (reply.Status != IPStatus.Success) break;
                }
                retries++;
            }
            if (config == null) { dialog.Show("There was an error getting the configuration from the camera. Please reconnect, or contact support@example.com"); return; }

            if (config.ContainsKey("Resolution")) SelectResolution(config["Resolution"]);
            // A Bitrate value that is not an integer makes int.Parse throw.
            if (config.ContainsKey("Bitrate")) RTSPBitrate = int.Parse(config["Bitrate"]);
            if (config.ContainsKey("VideoCodec"))
            {
                // The camera's codec is matched against Encoders without regard to case. An
                // unknown codec leaves RTSPEncoder null, and SelectedEncoder then keeps its
                // previous value.
                RTSPEncoder = Encoders.FirstOrDefault(e => e.Equals(config["VideoCodec"], StringComparison.InvariantCultureIgnoreCase));
                SelectedEncoder = RTSPEncoder ?? SelectedEncoder;
            }
            var ver = await restHelper.RestGetAsync<string>("/app/version", 10000);
            Match verMatch = Regex.Match(ver.Trim('"'), "(\\d+)\\.(\\d+)\\.(\\d+)(?:\\.\\d+)?");
            if (!verMatch.Success)
            {
                dialog.ShowDialog("The camera software is out of date. Some features may not work correctly or the camera may be unresponsive until updated. To update the camera close this channel, click the update button to download the latest software update for your camera, then click the green update button that appears below.");
                return;
            }
            else if (Version.TryParse($"{verMatch.Groups[1].Value}.{verMatch.Groups[2].Value}.{verMatch.Groups[3].Value}", out var ver_clean))
            {
                if (ver_clean < new Version(4, 5, 0))
                {
                    dialog.ShowDialog("The camera software is out of date. Some features may not work correctly or the camera may be unresponsive until updated. To update the camera close this channel, click the update button to download the latest software update for your camera, then click the green update button that appears below.");
                    return;
                }
                var buildProp = (await restHelper.RestGetAsync<string>("/device/buildpropversion", 10000)).Trim('"');
                // Short build strings get a third component. For example, "4.0" becomes "4.0.0",
                // which is below 4.0.2 and so triggers the warning, while "4.0.2" (length 5) is
                // left as it is.
                if (buildProp.Length <= 4) buildProp += ".0";
                if (Version.TryParse(buildProp, out var buildProp_clean) && buildProp_clean < new Version(4, 0, 2))
                    dialog.ShowDialog("The camera's build_prop file is out of date.  Please contact support@example.com to have it updated");
            }
        }

        private bool IsValidRayfinRTSPAddress(string address, out IPAddress? ip)
        {
            ip = null;
            // Matches four dotted octets in the range 0–255 followed by :5540/ch0. Group 1
            // captures the dotted address.
            string subNetMatcher = @"rtsp://(((25[0-5]|(2[0-4]|1\d|[1-9]|)\d)\.?\b){4}):5540/ch0";
            var match = Regex.Match(address, subNetMatcher);
            if (match.Success)
            {
                // A match still returns true even if the parse fails; StartAsync then also checks
                // that ip is non-null.
                System.Net.IPAddress.TryParse(match.Groups[1].Value, out ip);
                return true;
            }
            return false;
        }

        private void RayfinRTSPInputVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BufferMin) || e.PropertyName == nameof(BufferMax))
            {
                // When max is not above min, min is pulled down to max minus 0.5, for example from
                // 2 to 1.0 when max is 1.5. That assignment raises this handler again with a valid
                // pair, which then sets Parameters, so returning here avoids doing it twice.
                if (BufferMax <= BufferMin)
                {
                    BufferMin = BufferMax - .5;
                    return;
                }

                // If values are default, let the file handle it ("")
                if (BufferMin == defaultBufferMin && BufferMax == defaultBufferMax)
                    Parameters = string.Empty;
                else
                    // If values are not defaults, set them to custom values.
                    Parameters = $"network.buffer_min={BufferMin} network.buffer_max={BufferMax}";
            }
        }
    }
}
