/*
 * Holds one input's RDI settings and run state, and drives RDIService from UI commands. StartRDI
 * and StartInternalRDI check the save path and act as a stop toggle while a run is active. For
 * RayfinRTSPInputVM inputs they also query the camera over REST for lamp, strobe and exposure
 * settings before asking the service to start. Service events come back in: running state and
 * measured rate are copied into bindable properties, and taken images are re-raised with this
 * instance's Id. A 5 s timer pings the camera, and a capture failure can reboot it and restart RDI
 * once video returns.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.API.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Stills;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DravaFen.Features.RDI
{
    [Obfuscation(Exclude = true)]
    public class RDIVM : ObservableObject, ISetting, IId, IRDI
    {
        private readonly IDialogService dialogService;
        private readonly InputMonitorService inputMonitor;
        private readonly PathService picturePathService;
        private readonly PreviewVM preview;
        private readonly RayfinPathService rayfinPicturePathService;
        private readonly RestHelper restHelper;
        private readonly RDIService service;
        /// <summary>
        /// Counts consecutive ping failures in RayfinRDIStateTimer_Elapsed; a "pong" resets it to 0
        /// and reaching 3 stops the timer.
        /// </summary>
        private int failedPings;
        private bool isRDI;
        private bool isRDIing;

        private RelayCommand rdiRateDownCmd;
        private RelayCommand rdiRateUpCmd;
        private RelayCommand startInternalRDICmd;
        private RelayCommand startRDICmd;
        private RelayCommand stopInternalRDICmd;
        private RelayCommand stopRDICmd;
        /// <summary>
        /// Comes from the source created at each start; StopRDI and StopInternalRDI cancel it, and
        /// the capture-failure recovery loop checks it to give up on a restart.
        /// </summary>
        private CancellationToken token;
        private CancellationTokenSource tokenSource;
        private double actualRDIRate = 0.5;
        /// <summary>
        /// Interval 5000 ms; started by the full constructor, stopped when the selected input is
        /// not RayfinRTSPInputVM or after 3 failed pings.
        /// </summary>
        private Timer rayfinRDIStateTimer = new Timer(5000);
        private double rdiRate = 0.5;
        private bool restartOnFailure = true;

        /// <summary>
        /// Used for JSON deserialization and sets only Id, leaving every service null, which is why
        /// the RDIRate setter calls service through ?.
        /// </summary>
        [JsonConstructor]
        public RDIVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Subscribes to service, image-format and preview events and starts the ping timer, so
        /// each instance built this way stays attached to those sources.
        /// </summary>
        public RDIVM(IDialogService dialogService,
                     RDIService service,
                     PathService picturePathService,
                     RayfinPathService rayfinPicturePathService,
                     int id,
                     RestHelper restHelper,
                     InputMonitorService inputMonitor,
                     PreviewVM preview,
                     RayfinControlVM rayfinControl) : this(id)
        {
            this.service = service;
            this.picturePathService = picturePathService;
            this.rayfinPicturePathService = rayfinPicturePathService;
            this.dialogService = dialogService;
            this.restHelper = restHelper;
            this.inputMonitor = inputMonitor;
            this.preview = preview;

            service.IsRDIingChanged += Service_IsRDIingChanged;
            service.ActualRDIRateChanged += Service_ActualRDIRateChanged;
            service.CaptureFailed += Service_CaptureFailed;
            service.RDITaken += Service_RDITaken;
            service.FramegrabRDITaken += Service_FramegrabRDITaken;

            rayfinControl.ImageFormatChanged += (_, e) =>
            {
                // A true format flag gives 0.5 and false gives 1.5; assigning through the property
                // pushes the new rate to the service.
                RDIRate = e ? 0.5 : 1.5;
            };

            preview.IsStartedChanged += PreviewVM_IsStartedChanged;

            rayfinRDIStateTimer.Start();

            rayfinRDIStateTimer.Elapsed += RayfinRDIStateTimer_Elapsed;
        }

        public event EventHandler CaptureFailed;

        public event EventHandler<Tuple<int, string>> FramegrabRDITaken;

        public event EventHandler<bool> IsRDIChanged;

        public event EventHandler<bool> IsRDIingChanged;

        public event EventHandler<Tuple<int, string>> RDITaken;

        [JsonIgnore]
        public double ActualRDIRate { get => actualRDIRate; private set => Set(ref actualRDIRate, value); }

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public bool IsInternalRDIing { get; private set; }

        /// <summary>
        /// IsRDIChanged is raised on every assignment, even when the value is unchanged, because
        /// the invoke does not depend on Set's result.
        /// </summary>
        public bool IsRDI { get => isRDI; set { Set(ref isRDI, value); IsRDIChanged?.Invoke(this, value); } }

        [JsonIgnore]
        public bool IsRDIing { get => isRDIing; private set { Set(ref isRDIing, value); IsRDIingChanged?.Invoke(this, value); } }

        public bool IsStarted { get; private set; }

        public double RDIRate
        {
            get => rdiRate;
            set
            {
                // Set returns true only for a new value, so the rate is sent to the service and
                // both commands re-evaluated only then.
                if (Set(ref rdiRate, value))
                {
                    service?.SetRDIRate(rdiRate);
                    RDIRateDownCmd.RaiseCanExecuteChanged();
                    RDIRateUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public RelayCommand RDIRateDownCmd => rdiRateDownCmd ?? (rdiRateDownCmd = new RelayCommand(() => RDIRate -= 0.5, () => RDIRate > 0.5, false));

        [JsonIgnore]
        public RelayCommand RDIRateUpCmd => rdiRateUpCmd ?? (rdiRateUpCmd = new RelayCommand(() => RDIRate += 0.5, () => RDIRate < 10, false));

        public bool RestartOnFailure { get => restartOnFailure; set => Set(ref restartOnFailure, value); }

        [JsonIgnore]
        public RelayCommand StartInternalRDICmd => startInternalRDICmd ?? (startInternalRDICmd = new RelayCommand(async () => { await StartInternalRDI(); }, false));

        [JsonIgnore]
        public RelayCommand StartRDICmd => startRDICmd ?? (startRDICmd = new RelayCommand(async () => { await StartRDI(); }, false));

        [JsonIgnore]
        public RelayCommand StopInternalRDICmd => stopInternalRDICmd ?? (stopInternalRDICmd = new RelayCommand(() =>
        {
            StopInternalRDI();
        }, false));

        [JsonIgnore]
        public RelayCommand StopRDICmd => stopRDICmd ?? (stopRDICmd = new RelayCommand(() =>
        {
            StopRDI();
        }, false));

        /// <summary>
        /// Expects clone to be an RDIVM; the values go through the setters, so the rate reaches the
        /// service and IsRDIChanged is raised.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var c = clone as RDIVM;
            RDIRate = c.RDIRate;
            IsRDI = c.IsRDI;
            RestartOnFailure = c.RestartOnFailure;
            return Task.CompletedTask;
        }

        public async Task StartInternalRDI()
        {
            // The mode flag is set before the checks, so the capture-failure restart and
            // Service_IsRDIingChanged see the mode that was last requested.
            IsInternalRDIing = true;
            // Internal RDI validates the camera-side path for the "Still" kind through
            // rayfinPicturePathService rather than picturePathService.
            if (!rayfinPicturePathService.IsPathValid("Still", out var error))
            {
                dialogService.Show(error, "SoldeNia", MessageBoxButton.OK);
                return;
            }

            // A start request while running acts as a stop, so one command can toggle RDI.
            if (IsRDIing)
            {
                StopInternalRDICmd?.Execute(null);
                return;
            }

            bool isLedOn = await restHelper.RestGetAsync<bool>("/led/lamp/ison", 10000);
            bool isFlashOn = await restHelper.RestGetAsync<bool>("/led/strobe/isenabled", 10000);
            // RDI is refused while the lamp is on and the strobe is enabled at the same time.
            if (isLedOn && isFlashOn)
            {
                dialogService.Show("Rapid Digital Imaging can not be conducted with both the lamp turned on and the strobe enabled. Please disable one before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }
            // The endpoint reports auto exposure, so the value is inverted; strobe compensation
            // only blocks a start when exposure is auto, the strobe is enabled and compensation is
            // non-zero.
            bool isManualExposure = !await restHelper.RestGetAsync<bool>("/exposure/isauto", 10000);
            int strobeComp = await restHelper.RestGetAsync<int>("/exposure/strobecompensation", 10000);
            if (!isManualExposure && isFlashOn && strobeComp != 0)
            {
                dialogService.Show("Rapid Digital Imaging is incompatible with Strobe Compensation. Please set Strobe Compensation to 0 before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }

            // A fresh source per start means a cancel from an earlier stop cannot abort recovery
            // for the new run.
            tokenSource = new CancellationTokenSource();
            token = tokenSource.Token;
            var result = await service.StartInternalRDIAsync();
            // Only these two exact service messages are shown to the user; any other result is
            // ignored.
            if (result == "Storage is full. Cannot start RDI" || result == "You cannot take a still while recording 4K")
            {
                await Console.Out.WriteLineAsync(result);
                dialogService.Show(result, "SoldeNia", MessageBoxButton.OK);
            }
        }

        public async Task StartRDI()
        {
            IsInternalRDIing = false;
            if (!picturePathService.IsPathValid(out var error))
            {
                dialogService.Show(error, "SoldeNia", MessageBoxButton.OK);
                return;
            }

            if (IsRDIing)
            {
                StopRDICmd?.Execute(null);
                return;
            }

            // Inputs other than RayfinRTSPInputVM skip the camera queries and the new token source
            // and start the service with false.
            if (!(inputMonitor.SelectedInput is RayfinRTSPInputVM))
            {
                await service.StartRDIAsync(false);
                return;
            }

            bool isLedOn = await restHelper.RestGetAsync<bool>("/led/lamp/ison", 10000);
            bool isFlashOn = await restHelper.RestGetAsync<bool>("/led/strobe/isenabled", 10000);
            if (isLedOn && isFlashOn)
            {
                dialogService.Show("Rapid Digital Imaging can not be conducted with both the lamp turned on and the strobe enabled. Please disable one before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }
            bool isManualExposure = !await restHelper.RestGetAsync<bool>("/exposure/isauto", 10000);
            int strobeComp = await restHelper.RestGetAsync<int>("/exposure/strobecompensation", 10000);
            if (!isManualExposure && isFlashOn && strobeComp != 0)
            {
                dialogService.Show("Rapid Digital Imaging is incompatible with Strobe Compensation. Please set Strobe Compensation to 0 before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }

            tokenSource = new CancellationTokenSource();
            token = tokenSource.Token;
            await service.StartRDIAsync(true);
        }

        public void StopInternalRDI()
        {
            // Cancelling first makes a pending recovery loop in Service_CaptureFailed bail out
            // instead of restarting the run being stopped.
            tokenSource?.Cancel();
            service.StopInternalRDI();
        }

        public void StopRDI()
        {
            tokenSource?.Cancel();
            service.StopRDI();
        }

        /// <summary>
        /// For a non-RayfinRTSPInputVM input this stops the ping timer, the service's internal rate
        /// timer and RDI; for a RayfinRTSPInputVM input it refreshes state and restarts the ping
        /// timer. IsStarted is only ever set to true here.
        /// </summary>
        private void PreviewVM_IsStartedChanged(object sender, bool? e)
        {
            if (!(inputMonitor.SelectedInput is RayfinRTSPInputVM))
            {
                rayfinRDIStateTimer.Stop();
                service.RDIInternalActualRateTimer.Stop();
                StopRDICmd.Execute(null);
            }
            else if (inputMonitor.SelectedInput is RayfinRTSPInputVM)
            {
                service.GetStateAsync();
                rayfinRDIStateTimer.Start();
            }
            if (inputMonitor.SelectedInput.IsStarted == true)
                IsStarted = true;
        }
        private async void RayfinRDIStateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Pings run only while the RayfinRTSPInputVM input is selected and the preview is
            // started.
            if (inputMonitor.SelectedInput is RayfinRTSPInputVM _ && preview.IsStarted)
            {
                try
                {
                    if (await restHelper.RestGetAsync<string>("/device/ping", 10000) != "pong")
                        failedPings++;
                    else
                        failedPings = 0;
                }
                catch
                {
                    // An exception counts as a failed ping, the same as a reply other than "pong".
                    failedPings++;
                }

                // Three misses in a row, about 15 s at the 5 s interval, show the dialog and stop
                // pinging; one or two misses only wait, and a success refreshes service state.
                if (failedPings >= 3)
                {
                    dialogService.Show("The Rayfin is not responding. Please power cycle the camera.", "SoldeNia", MessageBoxButton.OK);
                    rayfinRDIStateTimer.Stop();
                }
                else if (failedPings == 0)
                    service.GetStateAsync();
            }
        }

        private void Service_ActualRDIRateChanged(object sender, double e)
        {
            ActualRDIRate = e;
        }

        /// <summary>
        /// With a RayfinRTSPInputVM input and RestartOnFailure set, this logs the failure, reboots
        /// the camera and waits for video before restarting the same mode. Otherwise it raises
        /// CaptureFailed, showing a dialog first if restart is disabled for a RayfinRTSPInputVM
        /// input.
        /// </summary>
        private async void Service_CaptureFailed(object sender, string e)
        {
            IPreviewInputVM input = inputMonitor.SelectedInput;
            if (input is RayfinRTSPInputVM rayfin && RestartOnFailure)
            {
                SoldeNiaLogger.Instance.Write($"{DateTime.Now},RDI Failed,{e}", "log.csv", "./log/");
                await restHelper.RestGetAsync("/device/reboot", 10000);
                // The dialog runs on a background task so the recovery below continues while the
                // message is open.
                _ = Task.Run(() =>
                {
                    dialogService.ShowDialog("The camera is performing a quick self-recovery to ensure optimal performance. This process will take approximately 40 seconds. SoldeNia is committed to enhancing reliability and is working towards a solution in a future update.", "SoldeNia", MessageBoxButton.OK);
                });
                // Waits 10 s, then polls every 5 s until the input reports video.
                await Task.Delay(TimeSpan.FromSeconds(10));
                while (!rayfin.HasVideo)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    // With a nullable IsStarted, this bails only when IsStarted is false; a null
                    // IsStarted keeps waiting.
                    if (!rayfin.IsStarted == true || token.IsCancellationRequested)
                    {
                        SoldeNiaLogger.Instance.Write($"{DateTime.Now},Input stopped bail!", "log.csv", "./log/");
                        return;
                    }
                }

                // IsInternalRDIing picks which start call restarts the run, so the restart uses
                // the same mode as the failed run.
                if (IsInternalRDIing)
                    await service.StartInternalRDIAsync();
                else
                    await service.StartRDIAsync(true);

                SoldeNiaLogger.Instance.Write($"{DateTime.Now},RDI Restarted", "log.csv", "./log/");
                // BitConverter writes each UTF-8 byte as hex joined by hyphens, for example "AB"
                // becomes "41-42".
                var bytes = UTF8Encoding.UTF8.GetBytes(e ?? string.Empty);
                EventLogService.WriteEntry("RDIVM", $"{e}\n{BitConverter.ToString(bytes)}", EventLogEntryType.Error, 1);
            }
            else
            {
                if (inputMonitor.SelectedInput is RayfinRTSPInputVM && !RestartOnFailure)
                    dialogService.ShowDialog("The camera has encountered an internal error, please restart the camera, and enable Restart on Failure to do this automatically in the future. SoldeNia are working towards a solution that will be released in a free future update.", "SoldeNia", MessageBoxButton.OK);

                CaptureFailed?.Invoke(this, null);
            }
        }

        private void Service_FramegrabRDITaken(object sender, string e)
        {
            // Framegrab results are forwarded with this instance's Id only while the selected
            // input is started.
            if (inputMonitor.SelectedInput.IsStarted == true)
                FramegrabRDITaken?.Invoke(this, new Tuple<int, string>(Id, e));
        }

        private void Service_IsRDIingChanged(object sender, bool e)
        {
            IsRDIing = e;
            // The mode is read back from the service so IsInternalRDIing follows the service's
            // actual mode.
            IsInternalRDIing = service.IsInternalRDI;
        }

        private async void Service_RDITaken(object sender, string e)
        {
            if (inputMonitor.SelectedInput.IsStarted == true)
            {
                // The first image taken while started turns IsRDI on, which raises IsRDIChanged.
                if (!IsRDI)
                    IsRDI = true;
                RDITaken?.Invoke(this, new Tuple<int, string>(Id, e));
            }
        }
    }
}
