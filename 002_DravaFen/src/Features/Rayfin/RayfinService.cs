/*
 * Keeps the UI view models in step with a networked camera over REST. When video arrives it
 * records the device IP, loads one state snapshot, hands it to the view models and starts a timer
 * that repeats a smaller apply cycle. Each snapshot is a string dictionary wrapped in RayfinState,
 * fetched from one full-state endpoint or, when the firmware is below 4.5.0, built one endpoint at
 * a time. Another handler adds or removes a UDP data listener for the device as its stream starts
 * and stops, sharing one SubCUDPListener. The video handler and the poll share hasFullState and
 * failedPings.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Communication.UDPListener;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Helpers;
using SymeBex.Extras;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.Rayfin
{

    public class RayfinService : ObservableObject
    {
        /// <summary>
        /// Number of consecutive bad "/device/ping" replies after which polling stops.
        /// </summary>
        const int MaxPings = 3;

        /// <summary>
        /// Starts at 5 s, but the video handler resets the interval to 5 s or 20 s before each
        /// Start. It runs PollTimerElapsed and is stopped when video is lost or the ping limit is
        /// reached.
        /// </summary>
        private readonly System.Timers.Timer pollTimer = new System.Timers.Timer { Interval = 5000 };
        private readonly DataIOCollectionVM dataIOCollectionVM;

        private readonly IDialogService dialogService;
        private readonly RayfinIPService rayfinIPService;
        private readonly RestHelper restHelper;
        private readonly SubCUDPListener udpListener;
        /// <summary>
        /// Counts consecutive non-"pong" replies. Any good reply resets it to zero.
        /// </summary>
        int failedPings = 0;
        /// <summary>
        /// Starts true, but the video handler overwrites it from the device version before the
        /// timer is started, so the poll always sees a checked value.
        /// </summary>
        bool hasFullState = true;
        private RelayCommand scriptBuilderCmd;
        private RelayCommand speedTestCmd;

        /// <summary>
        /// Only stores dependencies and subscribes to events. No device traffic happens until
        /// RayfinInput raises HasVideoChanged or IsStartedChanged. Both aux device view models
        /// share the same two handlers, so either one can trigger the pan/tilt and lamp/laser
        /// logic.
        /// </summary>
        public RayfinService(RayfinVideoOutputSettingsVM rayfinVideoOutput, SystemInfoVM systemInfoVM, RayfinRTSPInputVM rayfinInput, RayfinControlVM rayfinControlVM, RayfinIPService rayfinIPService, RayfinNetworkVM rayfinNetworkVM, WhiteBalanceVM whiteBalanceVM, AuxDevicesVM auxDevicesVM0, AuxDevicesVM auxDevicesVM1, PanAndTiltVM panAndTiltVM, LEDSettingsVM ledSettings, LaserSettingsVM laserSettings, DataIOCollectionVM dataIOCollectionVM, RayfinDefinedDataVM rayfinDefinedDataVM, FunctionalSafety functionalSafety, SubCUDPListener udpListener, IMUVM imuVM, RayfinFileVM rayfinFileVM, RayfinTimeVM rayfinTimeVM, IDialogService dialogService, RestHelper restHelper, ObservableDictionary<int, ExpansionOutputService> expansionOutputs, ExpansionVM expansionOutputVM, MultiSenseSettingsVM multiSenseSettings)
        {
            RayfinInput = rayfinInput;
            RayfinInput.HasVideoChanged += RayfinInput_HasVideoChanged;
            RayfinInput.IsStartedChanged += RayfinInput_IsStartedChanged;
            pollTimer.Elapsed += (_, _) => PollTimerElapsed();
            rayfinNetworkVM.IPChanged += RayfinNetworkVM_IPChanged;

            auxDevicesVM0.PanTiltConfigured += AuxDevicesVM_PanTiltConfigured;
            auxDevicesVM0.PropertyChanged += Devices_PropertyChanged;
            auxDevicesVM1.PanTiltConfigured += AuxDevicesVM_PanTiltConfigured;
            auxDevicesVM1.PropertyChanged += Devices_PropertyChanged;

            RayfinControl = rayfinControlVM;
            RayfinVideoOutput = rayfinVideoOutput;
            SystemInfoVM = systemInfoVM;
            Network = rayfinNetworkVM;
            WhiteBalance = whiteBalanceVM;
            AuxDevicesVM0 = auxDevicesVM0;
            AuxDevicesVM1 = auxDevicesVM1;
            PanAndTilt = panAndTiltVM;
            LEDSettings = ledSettings;
            LaserSettings = laserSettings;
            this.IMUVM = imuVM;
            RayfinDefinedDataVM = rayfinDefinedDataVM;
            FunctionalSafety = functionalSafety;
            RayfinfileVM = rayfinFileVM;
            RayfinTimeVM = rayfinTimeVM;
            this.ExpansionOutputs = expansionOutputs;
            ExpansionVM = expansionOutputVM;
            this.dialogService = dialogService;
            this.restHelper = restHelper;
            this.dataIOCollectionVM = dataIOCollectionVM;
            this.udpListener = udpListener;
            this.rayfinIPService = rayfinIPService;
            MultiSenseSettings = multiSenseSettings;
        }

        [JsonIgnore]
        public AuxDevicesVM AuxDevicesVM0 { get; }

        [JsonIgnore]
        public AuxDevicesVM AuxDevicesVM1 { get; }

        [JsonIgnore]
        public ObservableDictionary<int, ExpansionOutputService> ExpansionOutputs { get; }

        [JsonIgnore]
        public ExpansionVM ExpansionVM { get; }

        /// <summary>
        /// Properties without JsonIgnore (this one, PanAndTilt, RayfinDefinedDataVM, RayfinInput
        /// and RayfinVideoOutput) are the ones System.Text.Json includes when this service is
        /// serialized.
        /// </summary>
        public FunctionalSafety FunctionalSafety { get; }

        [JsonIgnore]
        public IMUVM IMUVM { get; }

        [JsonIgnore]
        public LaserSettingsVM LaserSettings { get; }

        [JsonIgnore]
        public LEDSettingsVM LEDSettings { get; }

        [JsonIgnore]
        public MultiSenseSettingsVM MultiSenseSettings { get; }

        [JsonIgnore]
        public RayfinNetworkVM Network { get; }

        public PanAndTiltVM PanAndTilt { get; }

        [JsonIgnore]
        public RayfinControlVM RayfinControl { get; }

        public RayfinDefinedDataVM RayfinDefinedDataVM { get; }
        [JsonIgnore]
        public RayfinFileVM RayfinfileVM { get; }

        public RayfinRTSPInputVM RayfinInput { get; }

        [JsonIgnore]
        public RayfinTimeVM RayfinTimeVM { get; }

        public RayfinVideoOutputSettingsVM RayfinVideoOutput { get; }

        public RelayCommand ScriptBuilderCmd
        {
            get
            {
                // The command is created once and cached. The URL is built inside the lambda, so
                // each run uses the IP address current at that moment.
                return scriptBuilderCmd ?? (scriptBuilderCmd = new RelayCommand(
                () =>
                {
                    SystemCommandHelper.OpenUrlInBrowser("http://" + rayfinIPService.IPAddress + ":8080/api/scriptbuilder");
                }));
            }
        }

        public RelayCommand SpeedTestCmd
        {
            get
            {
                // Same caching as ScriptBuilderCmd. Only the endpoint path differs.
                return speedTestCmd ?? (speedTestCmd = new RelayCommand(
                () =>
                {
                    SystemCommandHelper.OpenUrlInBrowser("http://" + rayfinIPService.IPAddress + ":8080/api/speedtest");
                }));
            }
        }

        [JsonIgnore]
        public SystemInfoVM SystemInfoVM { get; }

        [JsonIgnore]
        public WhiteBalanceVM WhiteBalance { get; }

        /// <summary>
        /// When either aux port reports a configured pan/tilt and endstops are meant to be off, it
        /// sends that setting again. The returned task is not awaited.
        /// </summary>
        private void AuxDevicesVM_PanTiltConfigured(object? sender, int port)
        {
            if (PanAndTilt.DisableEndstops)
                PanAndTilt.DisableEndstopsAsync();
        }

        private void Devices_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change of selected device matters. Both aux slots are checked together, so
            // the lamp stays allowed if either slot holds a matching device.
            if (e.PropertyName == "SelectedDevice")
            {
                var aux0IsAquorea = AuxDevicesVM0.SelectedDevice?.Name?.Contains("Aquorea") == true || AuxDevicesVM1.SelectedDevice?.Name?.Contains("Aquorea") == true;
                var aux0IsLaser = AuxDevicesVM0.SelectedDevice?.Name?.Contains("Laser") == true || AuxDevicesVM1.SelectedDevice?.Name?.Contains("Laser") == true;

                // With no matching device in either slot, lamp and strobe are forced off in the
                // view model.
                if (!aux0IsAquorea)
                {
                    LEDSettings.LampIsOn = false;
                    LEDSettings.IsStrobeEnabled = false;
                }
                // Likewise, the laser is switched off when neither slot holds a laser device.
                if (!aux0IsLaser)
                {
                    LaserSettings.ToggleLaserCmd.Execute(false);
                }
            }
        }
        /// <summary>
        /// Decides whether the device can serve "/state/full". It first tries the app version and
        /// falls back to the ROM version only when the app version does not parse. If neither
        /// parses, the result is false.
        /// </summary>
        private async Task<bool> GetHasFullState()
        {
            bool hasFullstate = false;

            var appVersion = await restHelper.RestGetAsync<string>("/app/version");
            // The threshold is built with the parsed version's own Environment, so the comparison
            // turns on the numeric parts. For example, 4.4.x gives false and 4.5.0 or later gives
            // true.
            if (SoldeNiaVersion.TryParse(appVersion, out var version)) hasFullstate = version >= new SoldeNiaVersion(4, 5, 0, version.Environment, 0);
            else
            {
                //try romversion
                var romVersion = await restHelper.RestGetAsync<string>("/device/romversion");
                if (SoldeNiaVersion.TryParse(romVersion, out var version1)) hasFullstate = version1 >= new SoldeNiaVersion(4, 5, 0, version1.Environment, 0);
            }
            return hasFullstate;
        }

        /// <summary>
        /// Fallback for firmware without "/state/full". It issues one awaited GET per value, in
        /// sequence, and stores each as a string under a group.Property key, so the result has the
        /// same Dictionary&lt;string,string&gt; shape that RayfinState takes on the full path.
        /// </summary>
        private async Task<Dictionary<string, string>> GetStateV4_4Async()
        {
            try
            {
                var state = new Dictionary<string, string>();
                // Numbers and bools are stored through ToString, so a bool becomes "True" or
                // "False".
                state.Add("exposure.ExposureValue", (await restHelper.RestGetAsync<int>("/exposure/ev")).ToString());
                state.Add("iso.ISOValue", (await restHelper.RestGetAsync<int>("/exposure/iso")).ToString());
                state.Add("shutter.ShutterNanoseconds", (await restHelper.RestGetAsync<long>("/exposure/shutter")).ToString());
                state.Add("shutter.IsShutterLocked", (await restHelper.RestGetAsync<bool>("/exposure/shutter/islocked")).ToString());
                state.Add("strobecompensation.ExposureStops", (await restHelper.RestGetAsync<int>("/exposure/strobecompensation")).ToString());
                state.Add("exposure.IsAutoExposure", (await restHelper.RestGetAsync<bool>("/exposure/isauto")).ToString());
                state.Add("focus.FocusValue", (await restHelper.RestGetAsync<double>("/lens/focus")).ToString());
                state.Add("lens.ZoomLevel", (await restHelper.RestGetAsync<int>("/lens/zoom")).ToString());
                state.Add("focus.IsAutoFocus", (await restHelper.RestGetAsync<bool>("/lens/focus/isauto")).ToString());
                state.Add("script.IsScriptExecuting", (await restHelper.RestGetAsync<bool>("/script/isexecuting")).ToString());
                state.Add("still.IsMonoEnabled", (await restHelper.RestGetAsync<bool>("/still/ismonoenabled")).ToString());
                state.Add("still.ImageFormat", await restHelper.RestGetAsync<string>("/still/imageformat"));
                state.Add("still.JPEGQuality", (await restHelper.RestGetAsync<int>("/still/jpegquality")).ToString());
                state.Add("lens.LensType", await restHelper.RestGetAsync<string>("/lens/type"));
                state.Add("focus.NearLimit", (await restHelper.RestGetAsync<double>("/lens/focus/limit")).ToString());
                state.Add("whitebalance.WhiteBalanceMode", await restHelper.RestGetAsync<string>("/whitebalance/mode"));
                state.Add("whitebalance.RedChannel", (await restHelper.RestGetAsync<double>("/whitebalance/redchannel")).ToString());
                state.Add("whitebalance.GreenChannel", (await restHelper.RestGetAsync<double>("/whitebalance/greenchannel")).ToString());
                state.Add("whitebalance.BlueChannel", (await restHelper.RestGetAsync<double>("/whitebalance/bluechannel")).ToString());
                state.Add("device.SerialNumber", await restHelper.RestGetAsync<string>("/device/serialnumber"));
                state.Add("device.RomVersion", await restHelper.RestGetAsync<string>("/device/romversion"));
                state.Add("app.Version", await restHelper.RestGetAsync<string>("/app/version"));
                state.Add("device.TeensyMode", await restHelper.RestGetAsync<string>("/device/teensymode"));
                state.Add("device.FirmwareVersion", await restHelper.RestGetAsync<string>("/device/firmwareversion"));
                // "/time/timezone" is read twice, here and under "time.TimeZone". Each key must
                // stay unique, because Add throws on a duplicate.
                state.Add("device.TimeZone", await restHelper.RestGetAsync<string>("/time/timezone"));
                state.Add("device.Server", await restHelper.RestGetAsync<string>("/time/ntp/server"));
                state.Add("device.StorageRemaining", (await restHelper.RestGetAsync<double>("/device/storage")).ToString());
                state.Add("device.TotalStorage", (await restHelper.RestGetAsync<double>("/device/totalstorage")).ToString());
                state.Add("device.CPUTemperature", (await restHelper.RestGetAsync<double>("/device/cpu")).ToString());
                state.Add("device.AmbientTemperature", (await restHelper.RestGetAsync<double>("/device/ambient")).ToString());
                state.Add("device.Humidity", (await restHelper.RestGetAsync<double>("/device/humidity")).ToString());
                state.Add("device.ConnectionSpeed", (await restHelper.RestGetAsync<double>("/network/connectionspeed")).ToString());
                state.Add("device.Generation", await restHelper.RestGetAsync<string>("/device/generation"));
                state.Add("imu.IMUZero", await restHelper.RestGetAsync<string>("/imu/zero"));
                state.Add("imu.IsHorizontalOrientation", (await restHelper.RestGetAsync<bool>("/imu/ishorizontal")).ToString());
                state.Add("time.TimeZone", (await restHelper.RestGetAsync<string>("/time/timezone")).ToString());
                state.Add("time.IsAuto", (await restHelper.RestGetAsync<bool>("/time/ntp/isenabled")).ToString());
                state.Add("ntp.NtpClockDrift", (await restHelper.RestGetAsync<double>("/time/ntp/driftthreshold")).ToString());
                state.Add("recording.DirectoryTemplate", await restHelper.RestGetAsync<string>("/recording/directorytemplate"));
                state.Add("recording.FilenameTemplate", await restHelper.RestGetAsync<string>("/recording/filenametemplate"));
                state.Add("still.DirectoryTemplate", await restHelper.RestGetAsync<string>("/still/directorytemplate"));
                state.Add("still.FilenameTemplate", await restHelper.RestGetAsync<string>("/still/filenametemplate"));
                state.Add("led.IsLEDOn", (await restHelper.RestGetAsync<bool>("/led/lamp/ison")).ToString());
                state.Add("led.LampBrightness", (await restHelper.RestGetAsync<int>("/led/lamp/brightness")).ToString());
                state.Add("led.IsStrobeEnabled", (await restHelper.RestGetAsync<bool>("/led/strobe/isenabled")).ToString());
                state.Add("led.StrobeBrightness", (await restHelper.RestGetAsync<int>("/led/strobe/brightness")).ToString());
                state.Add("laser.IsOn", (await restHelper.RestGetAsync<bool>("/laser/ison")).ToString());
                state.Add("laser.IsInverted", (await restHelper.RestGetAsync<bool>("/laser/isinverted")).ToString());
                return state;
            } catch
            {
                return new Dictionary<string, string>();
            }
        }
        /// <summary>
        /// Timer tick. First it checks reachability with ICMP and then with a REST ping. Only after
        /// both succeed does it fetch a snapshot and apply it to the view models. Network,
        /// ExpansionVM and RayfinVideoOutput are left out here, while the file service and each
        /// expansion output are included.
        /// </summary>
        private async void PollTimerElapsed()
        {
            var pinger = new Ping();
            var result = await pinger.SendPingAsync(rayfinIPService.IPAddress, 1000);
            // An ICMP failure returns without touching failedPings, so only replies that arrive
            // but are not "pong" count toward the limit.
            if (result.Status != IPStatus.Success) return;

            var pong = await restHelper.RestGetAsync<string>("/device/ping");
            if (pong != "pong")
            {
                failedPings++;
                // After the third consecutive bad reply the timer stops. It starts again only when
                // HasVideoChanged next reports true.
                if (failedPings >= MaxPings)
                {
                    // The dialog is shown only while the stream is started, which keeps it silent
                    // when the device was idle anyway.
                    if (RayfinInput.IsStarted == true)
                        dialogService.Show("The Rayfin is not responding. Please power cycle the camera.", "Abyssal", System.Windows.MessageBoxButton.OK);

                    pollTimer.Stop();
                }
                return;
            }
            failedPings = 0;

            RayfinState state;
            if (hasFullState) //If we have a full state, apply it to the UI
            {
                // Uses a 5000 ms timeout. A null result skips this tick without counting as a
                // failed ping.
                var stateDict = await restHelper.RestGetAsync<Dictionary<string, string>>("/state/full", timeout: 5000);
                if (stateDict == null) return;

                state = new RayfinState(stateDict);
            }
            else
            {
                // This path never returns null: failures come back as an empty dictionary, which
                // is still applied.
                var stateDict = await GetStateV4_4Async();
                state = new RayfinState(stateDict);
            }
            await RayfinControl.ApplyStateAsync(state);
            await WhiteBalance.ApplyStateAsync(state);
            await SystemInfoVM.ApplyStateAsync(state);
            await IMUVM.ApplyStateAsync(state);
            await RayfinTimeVM.ApplyStateAsync(state);
            await RayfinfileVM.RayfinFileService.ApplyStateAsync(state);
            await AuxDevicesVM0.ApplyStateAsync(state);
            await AuxDevicesVM1.ApplyStateAsync(state);
            await LEDSettings.ApplyStateAsync(state);
            await LaserSettings.ApplyStateAsync(state);
            foreach (var expansionOutput in ExpansionOutputs)
            {
                await expansionOutput.Value.ApplyStateAsync(state);
            }
        }
        /// <summary>
        /// Reacts to video appearing or disappearing. On false it only stops polling. On true it
        /// records the IP, reads the stream config, chooses the full or fallback state source,
        /// applies one snapshot to the view models and then starts polling.
        /// </summary>
        private async void RayfinInput_HasVideoChanged(object? sender, bool e)
        {
            if (!e)
            {
                pollTimer?.Stop();
                return;
            }
            if (RayfinInput == null) return;
            // The IP must be set before any REST call below, since the commands and ping use
            // rayfinIPService.IPAddress.
            rayfinIPService.IPAddress = RayfinInput.IPAddress?.ToString();
            await RayfinInput.GetConfigAsync();

            // If the stream is not started after config is read, nothing is loaded and the timer
            // stays stopped.
            if (RayfinInput.IsStarted == false) return;

            // Recomputed on each video arrival, so a firmware change between connections switches
            // the poll path.
            hasFullState = await GetHasFullState();
            Dictionary<string,string>? stateDict;
            if(hasFullState)
            {
                stateDict = await restHelper.RestGetAsync<Dictionary<string, string>>("/state/full");
            }
            else
            {
                stateDict = await GetStateV4_4Async();
            }

            // The dictionary is passed on without a null check. The fallback path never returns
            // null.
            var state = new RayfinState(stateDict!);
            await IMUVM.ApplyStateAsync(state);
            await AuxDevicesVM0.ApplyStateAsync(state);
            await AuxDevicesVM1.ApplyStateAsync(state);
            // Unlike the poll, some view models get true as a second argument on this first apply,
            // and Network is applied only here.
            await RayfinControl.ApplyStateAsync(state, true);
            await Network.ApplyStateAsync(state);
            await WhiteBalance.ApplyStateAsync(state, true);
            await SystemInfoVM.ApplyStateAsync(state, true);
            await LEDSettings.ApplyStateAsync(state);
            await LaserSettings.ApplyStateAsync(state);
            await RayfinTimeVM.ApplyStateAsync(state);
            await ExpansionVM.GetExpansionPortType();
            RayfinVideoOutput.LoadSettings();

            // The fallback path makes dozens of sequential requests per snapshot, so it polls
            // every 20 s instead of every 5 s.
            pollTimer.Interval = hasFullState ? 5000 : 20000;
            pollTimer.Start();
            // TeensyState comes from the snapshot just applied. Any value other than "normal"
            // (case-insensitive) while started produces an error dialog.
            if (SystemInfoVM.TeensyState != null && SystemInfoVM.TeensyState.ToLower() != "normal" && RayfinInput.IsStarted == true)
            {
                string errorcode = "";
                // "bootloader" gets a fixed code. Any other state is written into the message, for
                // example "Update" gives "0008 TeensyState:update,".
                if (SystemInfoVM.TeensyState?.ToLower() == "bootloader")
                {
                    errorcode = "0007";
                }
                else
                {
                    errorcode = "0008 TeensyState:" + SystemInfoVM.TeensyState?.ToLower() + ",";
                }
                dialogService.Show("Error Code:" + errorcode + " A subsystem of the Rayfin needs to be refreshed. Please power cycle the camera. If this problem persists, please contact support@abyssal.example", "Abyssal", System.Windows.MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Keeps exactly one RayfinDataListener per device IP in the communicator collection. On
        /// true it adds one if missing, on false it removes and disposes it, and on null it does
        /// nothing.
        /// </summary>
        private async void RayfinInput_IsStartedChanged(object? sender, bool? e)
        {
            // The match is by IP address, so the same device reconnecting reuses its existing
            // listener rather than adding a second one.
            var rayfinCommunicator = dataIOCollectionVM.Communicators.FirstOrDefault(x => x is RayfinDataListener && (x as RayfinDataListener).IPAddress?.Equals(RayfinInput.IPAddress) == true) as RayfinDataListener;
            if (e == true && rayfinCommunicator == null)
            {
                if (!udpListener.IsStarted)
                {
                    // The shared UDP listener is started without waiting. The new communicator is
                    // attached to it right away.
                    _ = udpListener.StartAsync();
                }

                var communicator = new RayfinDataListener(udpListener, RayfinInput.IPAddress);
                dataIOCollectionVM.Add(communicator);
            }
            else if (e == false)
            {
                if (rayfinCommunicator != null)
                {
                    dataIOCollectionVM.Remove(rayfinCommunicator);
                }
                rayfinCommunicator?.Dispose();

                // The shared listener is stopped only after the last RayfinDataListener of any IP
                // has been removed.
                if (!dataIOCollectionVM.Communicators.Any(x => x is RayfinDataListener))
                {
                    udpListener.Stop();
                }
            }
        }

        /// <summary>
        /// Any IP change tears down the current stream through the input's disconnect command.
        /// Video loss then stops polling through HasVideoChanged.
        /// </summary>
        private void RayfinNetworkVM_IPChanged(object? sender, EventArgs e)
        {
            RayfinInput.DisconnectCmd.Execute(this);
        }
    }
}
