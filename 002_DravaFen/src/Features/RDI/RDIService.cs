/*
 * Runs repeated still captures in one of two modes and reports their progress through events. In
 * local mode, StartRDIAsync loops until its token is cancelled: it takes a picture, saves it,
 * raises RDITaken, then waits so that passes come RDIRate seconds apart. The loop writes each
 * pass's start time to rdiTimes, and a 5-second timer reads that queue to adjust
 * rdiDriftCompensation, which the loop subtracts from its next wait. In internal mode, the device
 * captures through REST endpoints: StartInternalRDIAsync starts it, and a second timer polls the
 * device for its state and actual rate. Both modes share IsRDIing, RDIRate and ActualRDIRate.
 */
using DravaFen.API.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Stills;
using SymeBex.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.RDI
{
    public class RDIService
    {
        /// <summary>
        /// Length of the rdiTimes window in seconds; it is also the pass count after which the loop
        /// checks the save path.
        /// </summary>
        private const int QueueMaxSeconds = 10;
        /// <summary>
        /// When the still image format is raw, RDIRate is at least 1.5 seconds, applied in
        /// GetStateAsync.
        /// </summary>
        private const double RawRDIRateMin = 1.5;
        private const double RDIRateMax = 10;
        private const double RDIRateMin = 0.5;
        private readonly IAsyncPictureTaker compositeTaker;
        private readonly PathService picturePathService;
        private readonly PictureSavingService pictureSaver;
        private readonly RestHelper restHelper;

        /// <summary>
        /// Starting offset subtracted from each loop wait; it is restored on every local start and
        /// whenever the queue holds fewer than two samples.
        /// </summary>
        private static readonly TimeSpan DefaultDriftCompensation = TimeSpan.FromMilliseconds(14);

        /// <summary>
        /// Recomputes rdiDriftCompensation every 5 seconds while local capture runs; StartRDIAsync
        /// starts it, StopRDI stops it, and SetRDIRate restarts it.
        /// </summary>
        private readonly System.Timers.Timer rdiDriftCompensationTimer = new System.Timers.Timer(TimeSpan.FromSeconds(5).TotalMilliseconds)
        {
            AutoReset = true,
        };

        /// <summary>
        /// Start times of the loop passes, kept to the last QueueMaxSeconds; the loop uses them for
        /// ActualRDIRate and the drift timer uses them for compensation.
        /// </summary>
        private readonly Queue<DateTime> rdiTimes = new Queue<DateTime>();

        private double actualRDIRate = RDIRateMin;
        private bool isRDIing;
        private int pictureCount;
        private int sanityCount;

        private TimeSpan rdiDriftCompensation = DefaultDriftCompensation;

        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Polls the device in internal mode; StartInternalRDIAsync sets its interval to RDIRate
        /// seconds, and before that it is 0.5 seconds.
        /// </summary>
        public System.Timers.Timer RDIInternalActualRateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(RDIRateMin).TotalMilliseconds);

        public RDIService(IAsyncPictureTaker compositeTaker,
            PictureSavingService pictureSaver,
            PathService picturePathService,
            RestHelper restHelper)
        {
            this.compositeTaker = compositeTaker;
            this.pictureSaver = pictureSaver;
            this.picturePathService = picturePathService;
            this.restHelper = restHelper;
            rdiDriftCompensationTimer.Elapsed += RdiDriftCompensationTimer_Elapsed;
            RDIInternalActualRateTimer.Elapsed += RdiInternalActualRateTimer_Elapsed;
        }

        public event EventHandler<double> ActualRDIRateChanged;

        public event EventHandler<string> CaptureFailed;

        public event EventHandler<bool> IsRDIingChanged;

        public event EventHandler<string> RDITaken;

        public event EventHandler<string> FramegrabRDITaken;

        public double ActualRDIRate
        {
            get => actualRDIRate;
            // Raises ActualRDIRateChanged only when the value actually changes.
            private set
            {
                if (actualRDIRate == value)
                {
                    return;
                }
                actualRDIRate = value;
                ActualRDIRateChanged?.Invoke(this, value);
            }
        }

        public bool IsInternalRDI { get; private set; }

        public bool IsRDIing
        {
            get => isRDIing;
            private set
            {
                if (isRDIing == value)
                {
                    return;
                }
                isRDIing = value;
                IsRDIingChanged?.Invoke(this, value);
            }
        }

        public double RDIRate { get; private set; } = RDIRateMin;

        /// <summary>
        /// Reads the image format and clamps RDIRate to match it; for example, a rate of 0.5 with
        /// format "raw" becomes 1.5. If polling is not already running, it asks the device whether
        /// it is capturing and, if it is, starts the poll timer, whose first tick sets IsRDIing.
        /// </summary>
        public async Task GetStateAsync()
        {
            var imageFormat = await restHelper.RestGetAsync<string>("/still/imageformat");
            RDIRate = imageFormat == "raw"
                ? RDIRate.Clamp(RawRDIRateMin, RDIRateMax)
                : RDIRate.Clamp(RDIRateMin, RDIRateMax);

            if (RDIInternalActualRateTimer.Enabled)
            {
                return;
            }

            var isInternalRDI = await restHelper.RestGetAsync<bool>("/still/rdi/isrdiing");
            if (isInternalRDI) RDIInternalActualRateTimer.Start();
        }

        /// <summary>
        /// Clamps to 0.5–10 seconds, for example 20 becomes 10; the raw lower bound is not applied
        /// here. Clearing rdiTimes drops samples taken at the old rate, so the next drift
        /// calculation uses only the new spacing.
        /// </summary>
        public void SetRDIRate(double rate)
        {
            RDIRate = rate.Clamp(RDIRateMin, RDIRateMax);
            // Restart the timer to reflect the new rate
            if (!IsRDIing)
            {
                return;
            }

            rdiDriftCompensationTimer.Stop();
            rdiTimes.Clear();
            rdiDriftCompensationTimer.Start();
        }

        /// <summary>
        /// Sends the rate to the device, then asks it to start and waits at most 15 seconds for a
        /// reply. It returns "Success", the device's refusal text, "Result is null", or a timeout
        /// message.
        /// </summary>
        public async Task<string> StartInternalRDIAsync()
        {
            await restHelper.RestGetAsync($"/still/rdi/rate/{RDIRate.ToString(CultureInfo.InvariantCulture)}");

            // The poll interval is set before starting, so the first poll comes one rate period
            // after the start.
            RDIInternalActualRateTimer.Interval = TimeSpan.FromSeconds(RDIRate).TotalMilliseconds;
            var task = restHelper.RestGetResponseAsync("/still/rdi/startwithfeedback");
            // Whichever task finishes first wins; on timeout the request is not cancelled, but the
            // device is told to stop and CaptureFailed is raised.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(15))) == task)
            {
                var result = await task;
                if (result == null)
                {
                    return "Result is null";
                }

                var content = await result.Content.ReadAsStringAsync();
                // The reply body is a quoted string, so the quotes are removed before it is
                // compared.
                content = content.Trim('\"');
                var isStorageFull = content == "Storage is full. Cannot start RDI";
                var isRawImageFormat = content == "You cannot take a still while recording 4K";
                // Only these two exact texts count as refusals; any other body is treated as a
                // successful start.
                if (isStorageFull || isRawImageFormat)
                {
                    IsRDIing = false;
                    return content;
                }

                // A null path marks a capture made on the device, with no local file.
                RDITaken?.Invoke(this, null);
                IsInternalRDI = true;
                IsRDIing = true;
                RDIInternalActualRateTimer.Start();
                return "Success";
            }
            else
            {
                var error = "No response received within the timeout period.";
                StopInternalRDI();
                CaptureFailed?.Invoke(this, error);
                return error;
            }
        }

        /// <summary>
        /// The returned task completes only after the loop ends, through StopRDI, an invalid save
        /// path or a capture exception. Pass isRayfin false to also raise FramegrabRDITaken for
        /// each saved picture.
        /// </summary>
        public async Task StartRDIAsync(bool isRayfin= true)
        {
            IsInternalRDI = false;
            IsRDIing = true;
            rdiTimes.Clear();
            rdiDriftCompensationTimer.Start();
            rdiDriftCompensation = DefaultDriftCompensation;
            // Each start gets a new source, so StopRDI cancels only the loop that is running.
            tokenSource = new CancellationTokenSource();
            pictureCount = 0;

            while (!tokenSource.IsCancellationRequested)
            {
                var watch = DateTime.Now;

                // Each pass is stamped at its start, before the capture, so the spacing between
                // stamps is the period between passes.
                rdiTimes.Enqueue(DateTime.Now);
                
                // pictureCount counts passes; the path is checked first on the twelfth pass, then
                // every eleventh pass after that.
                if (pictureCount > QueueMaxSeconds)
                {
                    // Reset the count on an interval to avoid overflown picture counts
                    pictureCount = 0;
                    
                    // On an invalid path the token is cancelled, but the current pass still
                    // captures and waits before the loop condition ends the loop.
                    if (!picturePathService.IsPathValid(out string err))
                    {
                        // Cancel if the path is invalid
                        tokenSource.Cancel();
                        IsRDIing = false;
                        CaptureFailed?.Invoke(this, err);
                    }
                }

                try
                {
                    var result = await compositeTaker.TakePictureAsync();
                    // Item2 decides how the picture is saved: true uses SavePictureAsync, and
                    // false uses SavePictureAddExifAsync. Both raise RDITaken with the saved
                    // file's full path.
                    if (result.Item2)
                    {
                        var pictureFile = await pictureSaver.SavePictureAsync(result.Item1);
                        if (!isRayfin)
                        {
                            FramegrabRDITaken?.Invoke(this, pictureFile.FullName);
                        }
                        RDITaken?.Invoke(this, pictureFile.FullName);

                    }
                    else
                    {
                        FileInfo saveImageResult = await pictureSaver.SavePictureAddExifAsync(result.Item1);
                        {
                            if (!isRayfin)
                            {
                                FramegrabRDITaken?.Invoke(this, saveImageResult.FullName);
                            }
                            RDITaken?.Invoke(this, saveImageResult.FullName);
                        }
                    }

                }
                catch (Exception exc)
                {
                    // Any capture or save exception ends the loop; the event's sender is the
                    // picture taker, not this service.
                    tokenSource.Cancel();
                    IsRDIing = false;
                    CaptureFailed?.Invoke(compositeTaker, "Failed to take still with message: " + exc.Message);
                }

                // Drops stamps older than 10 seconds so the rate and the drift are measured over a
                // recent window only.
                while (rdiTimes.Any() && rdiTimes.Peek() < DateTime.Now - TimeSpan.FromSeconds(QueueMaxSeconds))
                {
                    rdiTimes.Dequeue();
                }
                
                // Worked example: with RDIRate 2 s, a capture taking 300 ms and a compensation of
                // 14 ms, the wait is 2000 − 300 − 14 = 1686 ms. A zero or negative result skips
                // the wait.
                var timeToDelay = TimeSpan.FromSeconds(RDIRate) - (DateTime.Now - watch) - rdiDriftCompensation;
                var millisecondsToDelay = (int)timeToDelay.TotalMilliseconds;
                if (millisecondsToDelay > 0)
                {
                    await Task.Delay(millisecondsToDelay);
                }

                if (rdiTimes.Any())
                {
                    var inWindowTimeSpan = DateTime.Now - rdiTimes.Peek();
                    // This is passes per second over the window; for example, 5 stamps with the
                    // oldest 8 s ago give 0.625.
                    ActualRDIRate = (double)rdiTimes.Count / inWindowTimeSpan.TotalSeconds;
                }

                pictureCount++;
            }
        }

        /// <summary>
        /// Tells the device to stop, then clears IsRDIing and stops polling; because it returns
        /// void, callers cannot wait for it to finish.
        /// </summary>
        public async void StopInternalRDI()
        {
            await restHelper.RestGetAsync("/still/rdi/stop");
            IsRDIing = false;
            RDIInternalActualRateTimer.Stop();
        }

        /// <summary>
        /// Also safe to call before any local start, because of the null check; the loop exits at
        /// its next condition check.
        /// </summary>
        public void StopRDI()
        {
            tokenSource?.Cancel();
            IsRDIing = false;
            rdiDriftCompensationTimer.Stop();
        }

        /// <summary>
        /// Adds the average surplus spacing to the compensation and clamps it to ±RDIRate seconds.
        /// Example: RDIRate 2 s and 5 stamps spanning 8.2 s give an average of 2.05 s, so 50 ms is
        /// added and later waits get 50 ms shorter.
        /// </summary>
        private void RdiDriftCompensationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // ToList works on a snapshot, so the calculation is not affected by the loop adding or
            // removing entries.
            var rdiTimesCopy = rdiTimes.ToList();
            if (rdiTimesCopy.Count >= 2)
            {
                var averageTimeDifference = (rdiTimesCopy.Last() - rdiTimesCopy.First()) /
                                            (rdiTimesCopy.Count() - 1) - TimeSpan.FromSeconds(RDIRate);

                rdiDriftCompensation += averageTimeDifference;
                rdiDriftCompensation =
                    TimeSpan.FromSeconds(rdiDriftCompensation.TotalSeconds.Clamp(-RDIRate, RDIRate));
            }
            else
            {
                rdiDriftCompensation = DefaultDriftCompensation;
            }
        }

        /// <summary>
        /// When the device reports it is not capturing, sanityCount grows; from the third such poll
        /// on, it restarts internal capture if IsRDIing is still set, and otherwise stops polling.
        /// When the device reports it is capturing, each poll raises RDITaken with null and reads
        /// the actual rate from the device.
        /// </summary>
        private async void RdiInternalActualRateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var isRDIing = await restHelper.RestGetAsync<bool>("/still/rdi/isrdiing"); ;

            if (!isRDIing)
            {
                sanityCount++;
                if (sanityCount > 2)
                {
                    if (IsRDIing)
                    {
                        StopInternalRDI();
                        // The restart uses the current RDIRate and again waits up to 15 seconds
                        // for the device.
                        await StartInternalRDIAsync();
                    }
                    else
                    {
                        StopInternalRDI();
                    }
                    
                    return;
                }

                return;
            }

            RDITaken?.Invoke(this, null);

            IsRDIing = isRDIing;
            IsInternalRDI = true;
            ActualRDIRate = await restHelper.RestGetAsync<double>("/still/rdi/actualrate");
        }
    }
}
