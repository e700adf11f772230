/*
 * Presents a camera's clock settings for binding and passes the user's changes on to
 * RayfinTimeService. Values the service reports arrive through its change events and are copied
 * into bindable properties. Separate "ToSet" properties and commands carry the user's requests
 * back to the service. The time-zone list is loaded once from TimeZones.xml, with an extra "Auto"
 * entry that resolves to the zone matching this PC's standard UTC offset. An NTP address that
 * fails a host-name check or a one-sample w32tm query is only sent if the user confirms it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.MVVM;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.Attributes;
using SymeBex.Converters;
using SymeBex.Enums;
using SymeBex.Extras;
using SymeBex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class RayfinTimeVM : ObservableObject
    {
        /// <summary>
        /// Keys are the Offset attribute text from TimeZones.xml, which GetLocalTimeZone searches
        /// for a "(GMT h:mm)" label; values are what is sent as the zone. The "Auto" entry is added
        /// first and uses "Auto" as both key and value.
        /// </summary>
        public ObservableDictionary<string, string> TimeZones { get; } = new ObservableDictionary<string, string>();
        private const string DefaultNTPServer = "pool.ntp.org";
        private readonly IDialogService dialog;
        private readonly RayfinTimeService rayfinTimeService;
        /// <summary>
        /// ClockMode mirrors what the service reports, while ClockModeToSet holds the user's
        /// request, so the two can differ until the service reports back.
        /// </summary>
        private SymeBex.Enums.RayfinClockMode clockMode;
        private SymeBex.Enums.RayfinClockMode clockModeToSet;
        private RelayCommand driftThresholdChangedCmd;
        private RelayCommand enableNTPCmd;
        private double ntpClockDrift;
        private double ntpClockDriftThreshold;
        private string ntpServerAddress = DefaultNTPServer;
        private RelayCommand setTimeCmd;
        private RelayCommand setTimeZoneCmd;
        private DateTime systemDateTime;
        private string timeZone;
        private KeyValuePair<string, string> timeZoneToSet;

        public RayfinTimeVM(RayfinTimeService rayfinTimeService, IDialogService dialog)
        {
            this.rayfinTimeService = rayfinTimeService;
            this.dialog = dialog;
            // Each service event only assigns the matching property. Of these setters, only
            // NtpServer also writes to the service, by assigning its NtpServer property.
            rayfinTimeService.ClockModeChanged += (_, e) => ClockMode = e;
            rayfinTimeService.TimeZoneChanged += (_, e) => TimeZone = e;
            rayfinTimeService.SystemDateTimeChanged += (_, e) => SystemDateTime = e;
            rayfinTimeService.NtpServerChanged += (_, e) => NtpServer = e;
            rayfinTimeService.NtpClockDriftChanged += (_, e) => NtpClockDrift = e;
            rayfinTimeService.NtpClockDriftThresholdChanged += (_, e) => NtpClockDriftThreshold = e;
            // TimeZoneInfo caches the local zone, so clearing the cache on a system time change
            // lets GetLocalTimeZone read the current offset.
            SystemEvents.TimeChanged += (_, __) => TimeZoneInfo.ClearCachedData();
            LoadTimeZones();
        }

        [Converter(typeof(StringToRayfinClockMode))]
        public RayfinClockMode ClockMode
        {
            get { return this.clockMode; }
            set
            {
                Set(() => ClockMode, ref this.clockMode, value);
            }
        }
        public RayfinClockMode ClockModeToSet
        {
            get { return this.clockModeToSet; }
            set
            {
                Set(() => ClockModeToSet, ref this.clockModeToSet, value);
                // The assignment itself is the request: every set, whether from the UI or from
                // code, is passed to the service after the change notification.
                rayfinTimeService.SetClockMode(value);
            }
        }

        public RelayCommand DriftThresholdChangedCmd
        {
            get
            {
                return driftThresholdChangedCmd
                    ?? (driftThresholdChangedCmd = new RelayCommand(
                    () =>
                    {
                        // Sends the threshold as it is currently bound, so the view must update
                        // NtpClockDriftThreshold before it invokes this command.
                        rayfinTimeService.SetDriftThreshold(NtpClockDriftThreshold);
                    }));
            }
        }
        public RelayCommand EnableNTPCmd
        {
            get
            {
                return enableNTPCmd
                    ?? (enableNTPCmd = new RelayCommand(
                    () =>
                    {
                        // The server is handled first and the selected zone is sent next. If the
                        // user declines an invalid server, SetNtpServer returns early, but the
                        // time zone is still sent.
                        SetNtpServer(NtpServer);
                        SetTimeZoneCmd.Execute(null);
                    }));
            }
        }

        public double NtpClockDrift
        {
            get { return this.ntpClockDrift; }
            set
            {
                Set(() => NtpClockDrift, ref this.ntpClockDrift, value);
            }
        }

        public double NtpClockDriftThreshold
        {
            get { return this.ntpClockDriftThreshold; }
            set
            {
                Set(() => NtpClockDriftThreshold, ref this.ntpClockDriftThreshold, value);
            }
        }

        public string NtpServer
        {
            get { return this.ntpServerAddress; }
            set
            {
                Set(() => NtpServer, ref this.ntpServerAddress, value);
                // Assigns the service property directly, without validation; the checked path is
                // SetNtpServer.
                rayfinTimeService.NtpServer = value;
            }
        }
        public RelayCommand SetTimeCmd
        {
            get
            {
                return setTimeCmd
                    ?? (setTimeCmd = new RelayCommand(
                    () =>
                    {
                        MessageBoxResult result = dialog.ShowDialog(
                        "The Rayfin may need to reset your connection after setting the time.  Are you sure you want to continue?",
                        "Northwind", MessageBoxButton.YesNo);
                        if(result == MessageBoxResult.Yes)
                        {
                            // Sends the PC's current UTC time as whole milliseconds since the Unix
                            // epoch. For example, 1.5 s after the epoch is sent as 1500, because
                            // the cast truncates the fraction.
                            rayfinTimeService.SetTime((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds);
                        }
                    }));
            }
        }
        public RelayCommand SetTimeZoneCmd
        {
            get
            {
                return setTimeZoneCmd
                    ?? (setTimeZoneCmd = new RelayCommand(
                    () =>
                    {
                        // With nothing selected, the pair's Value is null, and SetTimeZone treats
                        // that the same as Auto.
                        SetTimeZone(TimeZoneToSet.Value);
                    }));
            }
        }
        [Converter(typeof(StringToDateTime))]
        public DateTime SystemDateTime
        {
            get { return this.systemDateTime; }
            set
            {
                Set(() => SystemDateTime, ref this.systemDateTime, value);
            }
        }

        public string TimeZone
        {
            get { return this.timeZone; }
            set
            {
                Set(() => TimeZone, ref this.timeZone, value);
            }
        }
        public KeyValuePair<string, string> TimeZoneToSet
        {
            get { return this.timeZoneToSet; }
            set
            {
                Set(() => TimeZoneToSet, ref this.timeZoneToSet, value);
            }
        }

        public async Task ApplyStateAsync(RayfinState state)
        {
            await rayfinTimeService.ApplyStateAsync(state);
        }

        public void SetNtpServer(string ntpServer)
        {
            // Uri.CheckHostName returns Unknown for empty or malformed text, and ||
            // short-circuits, so w32tm runs only for a well-formed name. The query takes one
            // sample with a 2000 ms wait, and any output line containing "error" counts as a
            // failure.
            if(Uri.CheckHostName(ntpServer) == UriHostNameType.Unknown
                || ShellOut("w32tm.exe /stripchart /computer:" + ntpServer + " /dataonly /samples:1", 2000)
                .Any(l => l.Contains("error")))
            {
                MessageBoxResult result = dialog.ShowDialog(
                "The address entered is not a valid NTP server.  Set it anyway?",
                "Northwind", MessageBoxButton.YesNo);
                // Only an explicit No stops here; Yes falls through and sends the address anyway.
                if (result == MessageBoxResult.No)
                {
                    return;
                }
            }
            rayfinTimeService.SetNtpServer(ntpServer);
        }
        private static List<string> ShellOut(string command, int? timeout = null)
        {
            var result = new List<string>();
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "CMD.exe",
                Arguments = $"/C {command}",
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Output is read until the stream ends before the wait begins, so the timeout only
            // limits the WaitForExit that follows.
            while (proc.StandardOutput.EndOfStream == false)
            {
                result.Add(proc.StandardOutput.ReadLine());
            }
            if (timeout is not null)
            {
                proc.WaitForExit((int)timeout);
            }
            else
            {
                proc.WaitForExit();
            }
            return result;
        }

        private string GetLocalTimeZone()
        {
            var offset = TimeZoneInfo.Local.BaseUtcOffset;
            // Builds a label from the standard offset, so daylight saving is ignored. +5:30 gives
            // "(GMT +5:30)". For -3:30, Hours is -3 and the minutes are made positive, giving
            // "(GMT -3:30)". A zero offset gets no sign, giving "(GMT 0:00)".
            var offsetString = $"(GMT {(offset > TimeSpan.Zero ? "+" : string.Empty)}{offset.Hours}:{Math.Abs(offset.Minutes):00})";
            // Returns the value of the first entry whose key contains the label, or null when no
            // key does, because the default pair has a null Value.
            return TimeZones.FirstOrDefault(z => z.Key.Contains(offsetString)).Value;
        }
        private void LoadTimeZones()
        {
            TimeZones.Add("Auto", "Auto");
            var doc = new SubCXDoc("TimeZones.xml", false);

            foreach (var n in doc.LoadAll("SoldeNia"))
            {
                TimeZones.Add(n.Attributes["Offset"], n.Value);
            }
            // Runs from the constructor while TimeZone is still null. No key equals null, so this
            // yields the default pair, whose Key and Value are both null.
            TimeZoneToSet = TimeZones.FirstOrDefault(tz => tz.Key == TimeZone);
        }

        private async void SetTimeZone(string timeZone)
        {
            Dictionary<string, string> timeZoneValues = new Dictionary<string, string>();
            // A null or empty choice and the "Auto" entry both resolve to this PC's zone.
            if (string.IsNullOrEmpty(timeZone) || timeZone == "Auto")
            {
                string localTimeZone = GetLocalTimeZone();
                // If no entry matches the local offset, nothing is added, and an empty JSON object
                // is still sent.
                if (!string.IsNullOrEmpty(localTimeZone))
                {
                    timeZoneValues.Update("TimeZone", localTimeZone ?? "");
                }
            }
            else
            {
                timeZoneValues.Update("TimeZone", timeZone ?? "");
            }

            // Serializes the dictionary as a JSON object such as {"TimeZone":"<value>"} and passes
            // it to the service as the request content.
            var content = new StringContent(JsonSerializer.Serialize(timeZoneValues));
            rayfinTimeService.SetTimeZone(content);
        }
    }
}
