/*
 * Turns an MLive object into a WebRTC input that reconnects itself. StartAsync stores the address
 * and launches RunAsync. RunAsync calls TryStartAsync, which splits the address into a signaling
 * server and line-in and starts the object, retrying on COM failures; it then repeatedly waits
 * WaitForSignal and checks HasSignal. HasSignal is written only by the OnEvent handler from
 * "no_signal" events, which also raise Connected, Disconnected and SignalLost; without a signal
 * the loop closes, restarts and lengthens its wait, and running out of retries or wait raises
 * HardReset. StopAsync cancels the run under stateLock, awaits it, closes the object and then
 * clears the run state.
 */
using MPLATFORMLib;
using SoldeNia.Core.Services;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.Medialooks;
using SoldeNia.WPF.Shared.WPF;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    /// <summary>
    /// Events are invoked directly on whichever thread runs the MLive event handler or the RunAsync
    /// continuation.
    /// </summary>
    public class FenreRiaWebRTCInput : MLiveClass, IStreamInput, IAudioInput, IPreviewInput, IAsyncDisposable
    {
        public event EventHandler<Size> ResolutionChanged;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<bool?> IsStartedChanged;
        public event EventHandler SignalLost;
        public event EventHandler HardReset;

        /// <summary>
        /// Shared by all instances: aliveCount rises in the constructor and falls in the finalizer,
        /// so it counts instances not yet finalized; nextId hands out the instanceId that tags log
        /// lines.
        /// </summary>
        private static long aliveCount;
        private static long nextId;

        /// <summary>
        /// Signal-watch interval used at each run's start and after any signal; maxWaitForSignal
        /// caps how far it grows before a hard reset.
        /// </summary>
        private readonly TimeSpan defaultWaitForSignal = TimeSpan.FromSeconds(3);
        private readonly long instanceId;
        private readonly ILogger logger;
        private readonly TimeSpan maxWaitForSignal = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Guards runCts, runTask and the address and IsStarted changes made by StartAsync and
        /// StopAsync; RunAsync and the event handler read state without it.
        /// </summary>
        private readonly object stateLock = new();
        private string? address;
        private long closeCount;
        private long eventCount;
        private long frameCount;

        /// <summary>
        /// RunAsync's loops treat only false as stopped, so null does not end them.
        /// </summary>
        private bool? isStarted;

        private long releaseEventObjCount;
        /// <summary>
        /// Consecutive failed connection attempts; reset on success, on hard reset and at the start
        /// of each run.
        /// </summary>
        private int retryCount;
        private CancellationTokenSource? runCts;
        private Task? runTask;
        private long startCount;
        private long stopCount;

        /// <summary>
        /// Each channel's input writes its own log, e.g. channel 2 to ./log/WebRTCInput2.log.
        /// </summary>
        public FenreRiaWebRTCInput(int id)
        {
            logger = new FileLoggingService(new FileInfo($"./log/WebRTCInput{id}.log"), true);

            instanceId = Interlocked.Increment(ref nextId);
            var alive = Interlocked.Increment(ref aliveCount);
            // Subscribed before any start, so format and signal events reach this instance from
            // the first ObjectStart.
            OnEvent += FenreRiaSource_OnEventSafe;

            // Captures the creating call stack with file info, so an instance that stays alive in
            // the log can be traced to where it was made.
            var creationStack = new StackTrace(true).ToString();
            logger.LogAsync($"[WebRTCInput #{instanceId}] CREATED  Alive={alive}\n{creationStack}").FireAndForget();
        }

        ~FenreRiaWebRTCInput()
        {
            Interlocked.Decrement(ref aliveCount);
        }

        // ---------- public surface ----------

        public bool HasSignal { get; private set; }

        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                // Raises IsStartedChanged only on a real change; a second StopAsync leaves it
                // false without a new event.
                if (isStarted == value) return;
                isStarted = value;
                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public TransmissionTypes TransmissionType => TransmissionTypes.WebRtc;
        public TimeSpan WaitForSignal { get; set; }



        /// <summary>
        /// Delegates to StopAsync, so disposing runs the same cancel, await, close and 500 ms
        /// pause.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            logger.LogAsync($"[WebRTCInput #{instanceId}] DisposeAsync while in state IsStarted={IsStarted}");
            await StopAsync().ConfigureAwait(false);
        }

        public string? GetAddress() => address;

        /// <summary>
        /// Every exception from the grab is swallowed, so this returns null when no frame can be
        /// read and callers must check for it.
        /// </summary>
        public MFrame GetFrame()
        {
            MFrame? frame = default;

            try
            {
                ObjectFrameGet(out frame, string.Empty);
            }
            catch (Exception)
            {
            }
            return frame;
        }
        public IMObject GetMObject() => this;

        public string? GetName()
        {
            ObjectNameGet(out var name);
            return name;
        }

        public Size GetResolution()
        {
            FormatVideoGet(eMFormatType.mCurrentFormat, out var videoProps, out _, out _);
            return new Size(videoProps.nWidth, videoProps.nHeight);
        }

        /// <summary>
        /// Starts from the default format so every other video property comes from it, then applies
        /// only the given width and height as the current format.
        /// </summary>
        public void LockResolution(Size resolution)
        {
            FormatVideoGet(eMFormatType.mDefaultFormat, out var videoProperties, out _, out _);
            videoProperties.nWidth = resolution.Width;
            videoProperties.nHeight = resolution.Height;
            FormatVideoSet(eMFormatType.mCurrentFormat, videoProperties);
        }

        public void SetAudioDevice(string audioDevice, int gain)
        {
            DeviceSet("ext_audio", audioDevice, string.Empty);
            SetAudioGain(gain);
        }

        public void SetAudioGain(int gain)
        {
            // Offsets the gain by -100: gain 100 sends "0", gain 70 sends "-30", gain 0 sends
            // "-100".
            PropsSet("object::audio_gain", ((-100) + gain).ToString());
        }

        /// <summary>
        /// Restarts with the address from the last start; before any start the address is null and
        /// the overload throws ArgumentException.
        /// </summary>
        public Task StartAsync() => StartAsync(address!);

        public async Task StartAsync(string address)
        {
            if (string.IsNullOrEmpty(address))
                throw new ArgumentException($"'{nameof(address)}' cannot be null or empty.", nameof(address));

            Interlocked.Increment(ref startCount);
            logger.LogAsync($"[WebRTCInput #{instanceId}] StartAsync addr={address} Starts={Volatile.Read(ref startCount)}");

            // Cancelling the old token, replacing it and launching RunAsync under one lock keeps
            // StopAsync from seeing a mismatched runCts and runTask.
            lock (stateLock)
            {
                // If there's already a run in progress, cancel it first.
                runCts?.Cancel();
                runCts?.Dispose();
                runCts = new CancellationTokenSource();
                var token = runCts.Token;

                this.address = address;
                IsStarted = true;
                // RunAsync runs synchronously up to its first await, so its LogMemory and its
                // reset of retryCount and WaitForSignal happen inside this lock; the task is
                // stored, not awaited.
                runTask = RunAsync(address, token);
            }

            // Returns as soon as the run is launched, before any connection; the outcome shows up
            // later as Connected, SignalLost or HardReset.
            await Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            Interlocked.Increment(ref stopCount);
            logger.LogAsync($"[WebRTCInput #{instanceId}] StopAsync Stops={Volatile.Read(ref stopCount)} tokenCancelled={runCts?.IsCancellationRequested ?? false}");

            Task? toAwait = null;
            // IsStarted is set false and the token cancelled under the lock, and the run is
            // awaited outside it, so the loop's checks see the stop.
            lock (stateLock)
            {
                logger.LogAsync($"{address} stopping");
                IsStarted = false;
                runCts?.Cancel();
                toAwait = runTask;
            }

            if (toAwait != null)
            {
                try
                {
                    await toAwait.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // expected
                }
            }
            // Closing only after the loop has ended means RunAsync cannot start the object again
            // after this close.
            TryCloseObjectSafe();
            await Task.Delay(500).ConfigureAwait(false);

            lock (stateLock)
            {
                // The token source is disposed only after the run that used it has finished.
                runCts?.Dispose();
                runCts = null;
                runTask = null;
            }

            logger.LogAsync($"{address} stopped");
            LogMemory("Stopped");
        }

        private void LogMemory(string tag)
        {
            var p = Process.GetCurrentProcess();
            var managed = GC.GetTotalMemory(false);
            // Byte counts are divided by 1048576 to log whole MiB, e.g. 157286400 bytes logs as
            // 150MB.
            logger.LogAsync($"[WebRTCInput #{instanceId}] {tag} Managed={managed / 1048576}MB Private={p.PrivateMemorySize64 / 1048576}MB WS={p.WorkingSet64 / 1048576}MB Alive={Volatile.Read(ref aliveCount)}");
        }

        private async Task RunAsync(string address, CancellationToken token)
        {
            LogMemory("RunAsync started");
            retryCount = 0;
            WaitForSignal = defaultWaitForSignal;

            await logger.LogAsync("Connecting to " + address);

            try
            {
                // Phase one retries with 500 ms gaps; the 11th consecutive failure raises
                // HardReset and ends the run without closing the object.
                while (!token.IsCancellationRequested && IsStarted != false)
                {
                    if (await TryStartAsync(address, token).ConfigureAwait(false))
                    {
                        retryCount = 0;
                        break;
                    }

                    retryCount++;
                    if (retryCount > 10)
                    {
                        await logger.LogAsync($"{address} failed to start after {retryCount} attempts, hard resetting");
                        retryCount = 0;
                        LogMemory("Failed to start, hard resetting");
                        HardReset?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    await logger.LogAsync($"Failed to connect to {address} ({retryCount}), trying again.");
                    await Task.Delay(500, token).ConfigureAwait(false);
                }

                // Reached after a successful start or when phase one ended because of a cancel or
                // stop.
                if (token.IsCancellationRequested || IsStarted == false)
                {
                    await logger.LogAsync(address + " start was cancelled or stopped");
                    return;
                }

                // Phase two only samples HasSignal after each wait, because the event handler is
                // what sets it.
                while (!token.IsCancellationRequested && IsStarted != false)
                {
                    await logger.LogAsync($"Wait for {WaitForSignal.TotalSeconds} secs to see if you get signal");
                    await Task.Delay(WaitForSignal, token).ConfigureAwait(false);

                    if (token.IsCancellationRequested || IsStarted == false)
                    {
                        await logger.LogAsync(address + " was cancelled or stopped while waiting for signal");
                        return;
                    }

                    if (HasSignal)
                    {
                        // A check with a signal resets a grown wait back to the 3 s default.
                        WaitForSignal = defaultWaitForSignal;
                    }
                    else
                    {
                        await logger.LogAsync(address + " doesn't have signal try to start again, try waiting longer next time?");
                        // The object is closed first so TryStartAsync sets its devices on a closed
                        // object.
                        TryCloseObjectSafe();
                        // Each interval without a signal waits 1 s longer, from the 3 s default up
                        // to maxWaitForSignal (10 s); one more without a signal then raises HardReset.
                        if (WaitForSignal < maxWaitForSignal)
                        {
                            WaitForSignal += TimeSpan.FromSeconds(1);
                        }
                        else
                        {
                            await logger.LogAsync(address + " has reached the max wait. Time to hard reset");
                            HardReset?.Invoke(this, EventArgs.Empty);
                            return;
                        }
                        // The result is ignored; a failed restart shows up as no signal at the
                        // next check, which grows the wait again.
                        await TryStartAsync(address, token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation during Task.Delay, a cancelled TryStartAsync and an address with
                // too few '/' segments all end up here, so the run task itself completes without
                // faulting.
                await logger.LogAsync("RunAsync crashed: " + ex.Message + " " + (ex.InnerException?.Message ?? "no inner"));
            }
            finally
            {
                logger.LogAsync($"[WebRTCInput #{instanceId}] RunAsync EXIT. IsStarted={IsStarted} HasSignal={HasSignal} tokenCancelled={token.IsCancellationRequested}");
            }
        }

        /// <summary>
        /// The finally releases pEventObject on every path, including the early returns below.
        /// </summary>
        private void FenreRiaSource_OnEventSafe(string? bsChannelID, string? bsEventName, string? bsEventParam, object pEventObject)
        {
            Interlocked.Increment(ref eventCount);

            try
            {
                // Log memory + start/stop counters every 200 events — cheap enough
                // but lets you correlate leaks with start/stop cycles.
                if (eventCount % 200 == 0)
                {
                    LogMemory("EventCount");
                    logger.LogAsync($"[WebRTCInput #{instanceId}] Events={Volatile.Read(ref eventCount)} ReleasedEventObj={Volatile.Read(ref releaseEventObjCount)} HasSignal={HasSignal} Wait={WaitForSignal.TotalSeconds}s");
                }

                // Resolution changes are handled and returned before the general per-event log
                // line.
                if (bsEventName == "format_changed")
                {
                    logger.LogAsync(address + " format changed, new resolution should be " + bsEventParam);
                    FormatVideoGet(eMFormatType.mCurrentFormat, out var videoProps, out _, out _);
                    ResolutionChanged?.Invoke(this, new Size(videoProps.nWidth, videoProps.nHeight));
                    return;
                }
                logger.LogAsync($"{address} {bsChannelID} {bsEventName} {bsEventParam}");

                if (bsEventName == "no_signal")
                {
                    // Disconnected is raised only on the change from having a signal, SignalLost
                    // on every such event; HasSignal is cleared last so the check above still sees
                    // the old value.
                    if (bsEventParam == "true")
                    {

                        logger.LogAsync(address + " doesn't have a signal");
                        if (HasSignal)
                        {
                            logger.LogAsync(address + " had a signal and is now disconnected");
                            Disconnected?.Invoke(this, EventArgs.Empty);
                        }

                        LogMemory("Signal lost");
                        SignalLost?.Invoke(this, EventArgs.Empty);

                        HasSignal = false;
                        return;
                    }

                    if (bsEventParam == "false")
                    {
                        // Resetting the wait here makes RunAsync's next check use the 3 s default;
                        // Connected is raised on each such event, even if a signal was already
                        // present.
                        WaitForSignal = defaultWaitForSignal;
                        logger.LogAsync(address + " has a signal");
                        HasSignal = true;
                        Connected?.Invoke(this, EventArgs.Empty);
                    }
                }

            }
            finally
            {
                MedialooksFrameConverter.ReleaseComObj(pEventObject);
                Interlocked.Increment(ref releaseEventObjCount);
            }
        }

        /// <summary>
        /// Close failures are logged and swallowed, so the stop and retry paths carry on.
        /// </summary>
        private void TryCloseObjectSafe()
        {
            try
            {
                ObjectClose();
                logger.LogAsync(address + " closed");
            }
            catch (Exception ex)
            {
                logger.LogAsync(address + " close failed: " + ex.Message);
            }
        }

        private async Task<bool> TryStartAsync(string address, CancellationToken token)
        {
            // Throws OperationCanceledException once the run is cancelled; RunAsync's catch
            // absorbs it.
            token.ThrowIfCancellationRequested();

            logger.LogAsync(address + " is trying to start");
            this.address = address;

            var parts = address.Split('/');
            var liveID = parts[4];
            var id = parts[3];
            var url = $"{parts[0]}//{parts[2]}";

            try
            {
                DeviceSet("video", "WebRTC", "signaling_server=" + url + "/" + id);
                DeviceSet("video::line-in", liveID, string.Empty);
                ObjectStart(null);
                logger.LogAsync(address + " started");
                return true;
            }
            catch (COMException ex)
            {
                // Only COM failures from the device setup or start count as a retryable failure.
                logger.LogAsync($"{address} failed to start {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
                return false;
            }
        }
    }
}
