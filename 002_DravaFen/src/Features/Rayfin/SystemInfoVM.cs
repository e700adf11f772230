/*
 * Holds device status values for display, each raising change notifications through MvvmLight's
 * Set. ApplyStateAsync fills them from a RayfinState keyed by dotted names. The serial, ROM,
 * software and firmware versions, TeensyMode, time zone, NTP server and generation are set only
 * when initial is true. Storage, temperatures, humidity and link speed are set on every call.
 * TryGetValue results are never checked, so whatever each call leaves in its out variable is
 * written to the property.
 */
using SymeBex.FenreRia.Controllers;
using GalaSoft.MvvmLight;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    public class SystemInfoVM : ObservableObject
    {
        private double ambientTemp;
        private double cpuTemp;
        private string firmwareVersion;
        private string generation;
        private double humidity;
        private int networkLinkSpeed;
        private string ntpServerAddress;
        private string romVersion;
        private string serialNumber;
        /// <summary>
        /// Reads "Unknown" until ApplyStateAsync runs with initial true. The setter is private, so
        /// only that method changes it.
        /// </summary>
        private string teensyState = "Unknown";
        private double storageSpace;
        private string timeZone;
        private string version;
        private double totalStorageSpace;

        public SystemInfoVM()
        {
            DiskSpaceRemainingGB = 0;
            CPUTemp = 0;
        }

        public double AmbientTemp
        {
            get => ambientTemp; set => Set(nameof(AmbientTemp), ref ambientTemp, value);
        }

        public double CPUTemp
        {
            // The incoming value is rounded to an int and divided by 10, so 456.7 becomes 457 / 10
            // = about 45.7. Reading CPUTemp and setting it back divides by 10 again.
            get => cpuTemp; set => Set(nameof(CPUTemp), ref cpuTemp, Convert.ToInt32(value) / 10f);
        }

        /// <summary>
        /// Backed by storageSpace, not by a field named after the property.
        /// </summary>
        public double DiskSpaceRemainingGB
        {
            get => storageSpace; set => Set(nameof(DiskSpaceRemainingGB), ref storageSpace, value);
        }

        public double TotalDiskSpaceGB { get => totalStorageSpace; set => Set(nameof(TotalDiskSpaceGB), ref totalStorageSpace, value); }
        public string FirmwareVersion
        {
            get => firmwareVersion; set => Set(nameof(FirmwareVersion), ref firmwareVersion, value);
        }

        public string Generation
        {
            get => generation; set => Set(nameof(Generation), ref generation, value);
        }

        public double Humidity
        {
            get => humidity; set => Set(nameof(Humidity), ref humidity, value);
        }

        public int NetworkLinkSpeed
        {
            get => networkLinkSpeed; set => Set(nameof(NetworkLinkSpeed), ref networkLinkSpeed, value);
        }
        public string NtpServer
        {
            get => ntpServerAddress; set => Set(nameof(NtpServer), ref ntpServerAddress, value);
        }

        public string RomVersion
        {
            get => romVersion; set => Set(nameof(RomVersion), ref romVersion, value);
        }

        public string SerialNumber
        {
            get => serialNumber; set => Set(nameof(SerialNumber), ref serialNumber, value);
        }

        public string TeensyState
        {
            get => teensyState; private set => Set(nameof(TeensyState), ref teensyState, value);
        }

        public string TimeZone
        {
            get => timeZone; set => Set(nameof(TimeZone), ref timeZone, value);
        }
        public string Version
        {
            get => version; set => Set(nameof(Version), ref version, value);
        }

     

        /// <summary>
        /// Contains no awaits, so it runs synchronously and returns a completed task. The identity
        /// fields stay unset until some call passes initial true.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state, bool initial = false)
        {
            if (initial)
            {
                state.TryGetValue("device.SerialNumber", out string sn);
                state.TryGetValue("device.RomVersion", out string rv);
                state.TryGetValue("app.Version", out string swVer);
                state.TryGetValue("device.TeensyMode", out string mode);
                state.TryGetValue("device.FirmwareVersion", out string fwVer);
                state.TryGetValue("time.TimeZone", out string tz);
                state.TryGetValue("ntp.Server", out string ntpServer);
                state.TryGetValue("device.Generation", out string gen);

                SerialNumber = sn;
                RomVersion = rv;
                Version = swVer;
                // TeensyState is taken from the device.TeensyMode key.
                TeensyState = mode;
                FirmwareVersion = fwVer;
                TimeZone = tz;
                NtpServer = ntpServer;
                Generation = gen;
            }

            // These readings are refreshed on every call, overwriting the previous values.
            state.TryGetValue("device.StorageRemaining", out double storageLeftToUse);
            state.TryGetValue("device.TotalStorage", out double totalStorage);
            state.TryGetValue("device.CPUTemperature", out double cpuTemp);
            state.TryGetValue("device.AmbientTemperature", out double ambientTemp);
            state.TryGetValue("device.Humidity", out double humidity);
            state.TryGetValue("network.ConnectionSpeed", out int linkSpeed);

            DiskSpaceRemainingGB = storageLeftToUse;
            TotalDiskSpaceGB = totalStorage;
            // Passes the raw reading, which the CPUTemp setter divides by 10.
            CPUTemp = cpuTemp;
            AmbientTemp = ambientTemp;
            Humidity = humidity;
            NetworkLinkSpeed = linkSpeed;
        }
    }
}
