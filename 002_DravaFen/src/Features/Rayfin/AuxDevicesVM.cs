/*
 * Manages the auxiliary device on one numbered camera input through the REST API. SelectDeviceCmd
 * reads the current device and sends setdevice only when the name differs, then reloads state;
 * ApplySerialSettingsCmd also sends baud rate and standard. GetStateAsync posts a partial-state
 * request for "auxinput" and "laser" and wraps the reply in RayfinState. ApplyStateAsync then
 * picks this input's keys, fills default serial settings and passes laser state to
 * LaserSettingsVM.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.EventLogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class AuxDevicesVM : ObservableObject
    {
        /// <summary>
        /// The input number is built into REST paths and state keys, for example 1 gives
        /// "auxinput.AuxDevice1".
        /// </summary>
        private readonly int input;
        private readonly LaserSettingsVM laser;
        private readonly RestHelper restHelper;
        private RelayCommand applySerialSettingsCmd;
        private RelayCommand selectDeviceCmd;
        private AuxDevice selectedDevice = new AuxDevice();

        public AuxDevicesVM(RestHelper restHelper, int input, LaserSettingsVM laser)
        {
            this.restHelper = restHelper;
            this.input = input;
            this.laser = laser;

            AvailableDevices = new[] { "No Device", "SoldeNia LED", "SoldeNia Laser", "Kongsberg Pan & Tilt", "NMEA Sensor", "TTL + NMEA Sensor", "STR MultiSense + TTL" };
        }

        public event EventHandler<int> PanTiltConfigured;

        public RelayCommand ApplySerialSettingsCmd => applySerialSettingsCmd ?? (applySerialSettingsCmd = new RelayCommand(async () =>
        {
            if (SelectedDevice == null)
                return;
            // Spaces are removed from Name, and a null name is sent as the literal segment "null".
            await restHelper.RestGetAsync($"auxinput/setdevice/{input}/{SelectedDevice.Name?.Replace(" ", string.Empty) ?? "null"}/{SelectedDevice.BaudRate}/{SelectedDevice.SerialStandard}", 10000);
            await GetStateAsync();
        }, false));

        public IEnumerable<string> AvailableDevices { get; }

        public RelayCommand SelectDeviceCmd => selectDeviceCmd ?? (selectDeviceCmd = new RelayCommand(async () =>
        {
            try
            {
                var auxDevice = await restHelper.RestGetAsync<Dictionary<string, string>>($"auxinput/device/{input}", 10000);
                // A missing dictionary or Name key falls through and sends setdevice; only an
                // exact name match skips the request.
                if (auxDevice?.ContainsKey("Name") == true && auxDevice["Name"] == SelectedDevice.Name)
                    return;
                await restHelper.RestGetAsync($"auxinput/setdevice/{input}/{SelectedDevice?.Name?.Replace(" ", string.Empty) ?? "null"}", 10000);
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning together with the helper's connection state,
                // and the method returns without reloading state.
                EventLogService.WriteEntry(nameof(AuxDevicesVM), $"{ex}\nRestHelper.IsConnected:{restHelper.IsConnected}", System.Diagnostics.EventLogEntryType.Warning, 1);
                return;
            }
            await GetStateAsync();
            if (SelectedDevice == null)
                return;
            // PanTiltConfigured carries the input number and fires only after the reload, when the
            // refreshed selection is the pan-and-tilt device.
            if (SelectedDevice.Name == "KongsbergPanTilt")
                PanTiltConfigured?.Invoke(this, input);
        }, false));

        public AuxDevice SelectedDevice { get => selectedDevice; set => Set(ref selectedDevice, value); }

        public async Task ApplyStateAsync(RayfinState state)
        {
            // TryGetValue leaves the out value null for a missing key, and the defaults below
            // cover null and empty values.
            state.TryGetValue($"auxinput.AuxDevice{input}", out string deviceName);
            state.TryGetValue($"auxinput.BaudRate{input}", out string baud);
            state.TryGetValue($"auxinput.Standard{input}", out string std);

            if (string.IsNullOrEmpty(deviceName))
            {
                SelectedDevice = new AuxDevice();
            }

            // A missing baud rate becomes "115200" and a missing standard becomes "RS485"; both
            // are replaced whenever the state has a value.
            SelectedDevice = new AuxDevice { Name = deviceName, BaudRate = string.IsNullOrEmpty(baud) ? "115200" : baud, SerialStandard = string.IsNullOrEmpty(std) ? "RS485" : std };
            // Only the laser device forwards the state to the laser settings.
            if (deviceName == "Laser")
                await laser.ApplyStateAsync(state);
        }

        public async Task GetStateAsync()
        {
            // The body is the JSON array ["auxinput","laser"], asking only for those two state
            // groups.
            var content = new StringContent(JsonSerializer.Serialize(new List<string>() { "auxinput", "laser" }));
            var resp = await restHelper.RestPostAsync($"/state/partial", content, 10000);
            // A non-success reply leaves the current selection unchanged.
            if (!resp.IsSuccessStatusCode)
                return;
            var d = await resp.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            var state = new RayfinState(d);
            await ApplyStateAsync(state);
        }
    }
}
