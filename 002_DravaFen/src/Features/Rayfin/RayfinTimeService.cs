using SymeBex.Enums;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// The camera's clock over REST: sends what RayfinTimeVM sets and raises an event for each
    /// value the camera reports, from the state or read back after a change. The camera keeps its
    /// time as milliseconds since the Unix epoch (UTC) at "/time".
    /// </summary>
    public class RayfinTimeService
    {
        private readonly RestHelper restHelper;

        public RayfinTimeService(RestHelper restHelper)
        {
            this.restHelper = restHelper;
        }

        public event EventHandler<RayfinClockMode>? ClockModeChanged;
        public event EventHandler<double>? NtpClockDriftChanged;
        public event EventHandler<double>? NtpClockDriftThresholdChanged;
        public event EventHandler<string>? NtpServerChanged;
        public event EventHandler<DateTime>? SystemDateTimeChanged;
        public event EventHandler<string>? TimeZoneChanged;

        /// <summary>
        /// The address last entered; it is sent only by SetNtpServer.
        /// </summary>
        public string NtpServer { get; set; }

        public async Task ApplyStateAsync(RayfinState state)
        {
            if (state.TryGetValue("time.TimeZone", out string timeZone))
                TimeZoneChanged?.Invoke(this, timeZone);
            if (state.TryGetValue("time.IsAuto", out bool isAuto))
                ClockModeChanged?.Invoke(this, isAuto ? RayfinClockMode.NTP : RayfinClockMode.Manual);
            if (state.TryGetValue("ntp.Server", out string server))
                NtpServerChanged?.Invoke(this, server);
            if (state.TryGetValue("ntp.NtpClockDrift", out double drift))
                NtpClockDriftChanged?.Invoke(this, drift);
            await ReadTimeAsync();
        }

        public async Task SetClockMode(RayfinClockMode mode)
        {
            await restHelper.RestGetAsync($"/time/ntp/isenabled/{mode == RayfinClockMode.NTP}");
            var isEnabled = await restHelper.RestGetAsync<bool>("/time/ntp/isenabled");
            ClockModeChanged?.Invoke(this, isEnabled ? RayfinClockMode.NTP : RayfinClockMode.Manual);
        }

        public async Task SetDriftThreshold(double threshold)
        {
            await restHelper.RestGetAsync($"/time/ntp/driftthreshold/{threshold.ToString(CultureInfo.InvariantCulture)}");
            NtpClockDriftThresholdChanged?.Invoke(this, await restHelper.RestGetAsync<double>("/time/ntp/driftthreshold"));
        }

        public async Task SetNtpServer(string ntpServer)
        {
            NtpServer = ntpServer;
            await restHelper.RestGetAsync($"/time/ntp/server/{Uri.EscapeDataString(ntpServer)}");
            NtpServerChanged?.Invoke(this, await restHelper.RestGetAsync<string>("/time/ntp/server"));
        }

        public async Task SetTime(long unixMilliseconds)
        {
            await restHelper.RestGetAsync($"/time/{unixMilliseconds}");
            await ReadTimeAsync();
        }

        /// <summary>
        /// The content is the JSON object {"TimeZone": ...}; the zone shown changes with the next
        /// state the camera reports.
        /// </summary>
        public async Task SetTimeZone(HttpContent content)
        {
            await restHelper.RestPostAsync("/time/timezone", content);
        }

        /// <summary>
        /// No reply (0) leaves the shown time as it is.
        /// </summary>
        private async Task ReadTimeAsync()
        {
            var milliseconds = await restHelper.RestGetAsync<long>("/time");
            if (milliseconds > 0)
                SystemDateTimeChanged?.Invoke(this, DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime);
        }
    }
}
