/*
 * Wraps a COM MWriterClass to record or stream an input object. StartAsync chooses the codec,
 * bitrate, optional scaling and protocol, builds the props string, names the target through
 * SetPath, and then waits until the writer raises its "start" event. A timer calls Split to cut
 * segments. splitNumber is shared by Split, StopAsync and the file-close handler, which renames
 * suffixed segment files. Writer events and RecordingStatsService events become this transport's
 * events, and specific error codes log, stop or restart the writer.
 */
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Interfaces;
using SoldeNia.WPF.Shared.Medialooks;
using SoldeNia.WPF.Shared.TimeSource;
using SymeBex.DVR.Helpers;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Services;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SymeBex.DVR.Features.Encoding
{
    public class SoldeNiaWriter : IRecordingTimer, ITransport, IEncoder
    {
        /// <summary>
        /// Container format inserted into props as format='...'.
        /// </summary>
        private readonly string format;
        /// <summary>
        /// Protocol used by the two-argument StartAsync; Transwrap replaces it with an empty
        /// string, and the seven-argument overload takes its own value.
        /// </summary>
        private readonly string protocol;
        /// <summary>
        /// Optional; the constructor subscribes to its events only when it is non-null.
        /// </summary>
        private readonly RecordingStatsService recordingStats;
        /// <summary>
        /// Asked for a scaled source when ForceScaling is set or a resolution or fps is passed to
        /// StartAsync.
        /// </summary>
        private readonly VideoScalingService scalingService;
        /// <summary>
        /// AutoReset timer whose every tick calls Split; it runs only after StartAsync when
        /// IsSplittingEnabled is set, or after EnableSplitting.
        /// </summary>
        private readonly Timer splitTimer;
        /// <summary>
        /// Clock used for VideoStarted timestamps and for the offset applied to file-close start
        /// times.
        /// </summary>
        private readonly ITimeSourceService timeSourceService;
        /// <summary>
        /// The single COM writer that every start, split, rename and stop call goes through.
        /// </summary>
        private readonly MWriterClass writer;

        private string appName;
        /// <summary>
        /// Cache of codec names, empty until GetCodecsPrivate first queries the writer; an empty
        /// result is queried again on the next call.
        /// </summary>
        private IEnumerable<string> codecs;
        /// <summary>
        /// Completed by the "start"/"switch" event and then replaced, so a waiter must take the
        /// Task before calling ObjectStart.
        /// </summary>
        private TaskCompletionSource encodingStarted;
        private Regex fileLenRegex;
        private Regex fileNameRegex;
        private Regex fileStartRegex;
        /// <summary>
        /// The unscaled input passed to the two-argument StartAsync; RestartAsync starts from it
        /// again and the 0x80004005 handler logs its state.
        /// </summary>
        private IMObject input;
        /// <summary>
        /// Path factory; it is called again by SetPath, and by Split when ReevaluateTagsOnSplit is
        /// set.
        /// </summary>
        private Func<string> path;
        /// <summary>
        /// Writer property string from the last start; it is passed to WriterNameSet in SetPath and
        /// included in error logs.
        /// </summary>
        private string props;
        private TimeSpan recordingDuration;
        /// <summary>
        /// Scaled source from the last start that needed scaling; StopAsync closes it when it is
        /// non-null.
        /// </summary>
        private IMObject scaledInput;
        /// <summary>
        /// New for each two-argument StartAsync, including restarts, and stamped on every
        /// VideoInfo.
        /// </summary>
        private Guid sessionId;
        /// <summary>
        /// Reset to 0 when the writer starts and raised by each Split and StopAsync; the file-close
        /// handler uses it to work out the segment suffix.
        /// </summary>
        private int splitNumber;


        public event EventHandler DiskFull;
        public event EventHandler<string> FileCompleted;
        public event EventHandler<string> FileSplit;
        public event EventHandler<string> FileStarted;
        public event EventHandler<TimeSpan> RecordingDurationChanged;
        public event EventHandler<string> TransportAborted;
        public event EventHandler<VideoInfo> VideoCompleted;
        public event EventHandler<VideoInfo> VideoStarted;

        /// <summary>
        /// Set only after the writer has reported that it started.
        /// </summary>
        public string Codec { get; private set; }

        /// <summary>
        /// When set and Transwrap is off, the input is scaled to 720x480 at 29.97 fps and the codec
        /// stays mpeg4.
        /// </summary>
        public bool ForceScaling { get; set; } = false;

        /// <summary>
        /// Read only when StartAsync finishes; changing it later does not start or stop the timer.
        /// </summary>
        public bool IsSplittingEnabled { get; set; }

        /// <summary>
        /// The file name last produced by the path factory, used in events and logs.
        /// </summary>
        public string Path { get; private set; }

        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                // Repeated values raise no event, so listeners see only real changes.
                if (value == recordingDuration) return;
                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, value);
            }
        }

        public bool ReevaluateTagsOnSplit { get; set; }

        /// <summary>
        /// Passes the packets through: the codec becomes "packets", the protocol is cleared and no
        /// scaling is applied.
        /// </summary>
        public bool Transwrap { get; set; }

        /// <summary>
        /// Makes StartAsync look for an NVEnc codec even when the input is narrower than 1920
        /// pixels.
        /// </summary>
        public bool UseGPU { get; set; } = false;

        /// <summary>
        /// Files are written through the given writer in the given container format ("mp4",
        /// "mpegts") and protocol ("" for files, e.g. "srt://" for streams). Splitting is off until
        /// IsSplittingEnabled is set; the split interval starts at 30 minutes until SetSplitTime.
        /// </summary>
        public SoldeNiaWriter(string format, string protocol, string appName, VideoScalingService scalingService, MWriterClass writer, RecordingStatsService recordingStats, ITimeSourceService timeSourceService)
        {
            this.format = format;
            this.protocol = protocol;
            this.appName = appName;
            this.scalingService = scalingService;
            // Only the writer is required; every other dependency may be null as long as the path
            // that uses it is never taken.
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
            this.recordingStats = recordingStats;
            this.timeSourceService = timeSourceService;

            codecs = Enumerable.Empty<string>();
            // Created before any start, so the first StartAsync has a Task to wait on.
            encodingStarted = new TaskCompletionSource();
            // "file-close-info" carries the closed file as name='...' start='...' len='...'
            // (len in seconds), in the same key='value' form as the writer props.
            fileNameRegex = new Regex(@"name='([^']*)'");
            fileStartRegex = new Regex(@"start='([^']*)'");
            fileLenRegex = new Regex(@"len='([^']*)'");

            splitTimer = new Timer { AutoReset = true, Interval = TimeSpan.FromMinutes(30).TotalMilliseconds };
            splitTimer.Elapsed += SplitTimer_Elapsed;
            // Subscribed here, before any start, so the first "start" event is not missed.
            writer.OnEvent += SoldeNiaMultiTransportWriter_OnEventSafe;

            if (recordingStats != null)
            {
                recordingStats.BufferExceeded += RecordingStats_BufferExceeded;
                recordingStats.RecordingDurationChanged += RecordingStats_RecordingDurationChanged;
                recordingStats.RecordingError += RecordingStats_RecordingError;
            }
        }

        /// <summary>
        /// Queries a fresh writer, so it does not touch the configuration of any running instance.
        /// </summary>
        public static IEnumerable<string> GetCodecs() => GetCodecs(new MWriterClass());

        /// <summary>
        /// Sets the format to "Auto Select" and then reads each "format::video" entry by index.
        /// Each codec is applied in turn, so the writer is left set to the last one. A COMException
        /// during setup returns an empty list, while errors inside the loop propagate.
        /// </summary>
        public static IEnumerable<string> GetCodecs(MWriterClass writer)
        {
            var codecs = new List<string>();
            int count;
            try
            {
                writer.ConfigSet("format", "Auto Select", out _);
                writer.ConfigGetCount("format::video", out count);
            }
            catch (COMException)
            {
                return codecs;
            }
            for (var i = 0; i < count; i++)
            {
                writer.ConfigGetByIndex("format::video", i, out var codec);
                writer.ConfigSet("format::video", codec, out _);
                codecs.Add(codec);
            }

            return codecs;
        }

        /// <summary>
        /// Maps the available codec names to short ids in a fixed order, each yielded at most once.
        /// A list that holds only "NVEnc H.264 Lossless" yields no n264. The query runs on the
        /// first enumeration.
        /// </summary>
        public static IEnumerable<string> GetFilteredCodecs()
        {
            var codecs = GetCodecs();
            if (codecs.Any(c => c.Contains("NVEnc H.265"))) yield return "n265";
            if (codecs.Any(c => (c.Contains("NVEnc H.264")) && !c.Contains("Lossless"))) yield return "n264";
            if (codecs.Any(c => c.Contains("MPEG-4"))) yield return "mpeg4";
        }

        public void DisableSplitting() => splitTimer.Enabled = false;

        public void EnableSplitting() => splitTimer.Enabled = true;

        public eMState GetState()
        {
            writer.ObjectStateGet(out var output);
            return output;
        }

        /// <summary>
        /// Calls the factory once and applies the name with the current props. A COMException is
        /// swallowed, so a bad name shows up only through later writer events.
        /// </summary>
        public void SetPath(Func<string> path)
        {
            this.path = path;
            Path = path();
            try
            {
                writer.WriterNameSet(Path, props);
            }
            catch (COMException)
            {
            }
        }

        public void SetSplitTime(TimeSpan splitTime) => splitTimer.Interval = splitTime.TotalMilliseconds;

        /// <summary>
        /// Without reevaluation, an empty name is passed and the writer keeps its current naming.
        /// With reevaluation, the factory is called again and Path is updated first.
        /// </summary>
        public void Split()
        {
            if (!ReevaluateTagsOnSplit)
            {
                Split(string.Empty);
                return; // Directshow split copies metadata over to the next segment.
            }
            Path = path();
            Split(Path);
        }

        public void Split(string path)
        {
            // Counted before the rename is requested, so a failed split still moves the suffix
            // arithmetic in the file-close handler forward.
            splitNumber++;
            try
            {
                writer.WriterNameSet(path, string.Empty);
            }
            catch (COMException e)
            {
                // Failures are logged as warnings and not rethrown, so a timer tick cannot throw
                // here.
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), $"Split failed: {e}", EventLogEntryType.Warning, 1);
            }
        }

        public async Task<ITransport> StartAsync(Func<string> path, IMObject input)
        {
            // Stored before any scaling, so a restart scales from the original source again.
            this.input = input;
            sessionId = Guid.NewGuid();
            var codec = "mpeg4";
            // Example: a 1920x1080 input with ForceScaling off, Transwrap off and NVEnc H.265
            // available gives n265, while a 1280x720 input with UseGPU off keeps mpeg4.
            if (ForceScaling && !Transwrap)
            {
                scaledInput = scalingService.GetScaledSource(input, new Size(720, 480), 29.97);
                // Only the local is replaced, so the bitrate is worked out from the scaled 720x480
                // size.
                input = scaledInput;
            }

            if (!ForceScaling && !Transwrap && (UseGPU || input.GetResolution().Width >= 1920))
            {
                codec = GetDefaultCodec();
            }

            var proto = protocol;
            if (Transwrap)
            {
                codec = "packets";
                proto = string.Empty;
            }

            // Worked out from the final input and codec, including "packets" when passing through.
            var bitrate = GetBitrate(input, codec);
            // A default size and 0 fps make the overload skip its own scaling.
            return await StartAsync(path, input, codec, bitrate, default, 0.0, proto);
        }

        public async Task<ITransport> StartAsync(Func<string> path, IMObject input, string codec, string bitrate, Size resolution, double fps, string protocol)
        {
            // Chooses the scaling service overload that matches the parameters given: size and
            // fps, size only, or fps only.
            if (resolution != default && fps != 0)
            {
                scaledInput = scalingService.GetScaledSource(input, resolution, fps);
                input = scaledInput;
            }
            else if (resolution != default)
            {
                scaledInput = scalingService.GetScaledSource(input, resolution);
                input = scaledInput;
            }
            else if (fps != 0)
            {
                scaledInput = scalingService.GetScaledSource(input, fps);
                input = scaledInput;
            }

            // Key='value' form, e.g. format='mp4' protocol='' video::codec='mpeg4' video::b='8M'.
            props = $"format='{format}' protocol='{protocol}' video::codec='{codec}' video::b='{bitrate}'";
            if (codec == "n265") //To increase speed on quadro P series cards
            {
                props += " video::preset='p4'"; // Starts the encoding session in balanced mode
            }
            // Must run after props is built, because WriterNameSet applies props together with the
            // target name.
            SetPath(path);
            // Runs on the thread pool, so ObjectStart and the wait for the writer's start event do
            // not block the caller.
            await Task.Run(async () =>
            {
                splitNumber = 0;
                // Waits until the writer raises its "start" event; the event handler completes
                // this task and replaces it with a fresh one, so it is taken before the start.
                var started = encodingStarted.Task;
                writer.ObjectStart(input);
                await started;
            });

            if (IsSplittingEnabled)
            {
                splitTimer.Start();
            }

            Codec = codec;
            return this;
        }

        /// <summary>
        /// Closes the writer before the scaled source that feeds it; both closes run on the thread
        /// pool.
        /// </summary>
        public async Task StopAsync()
        {
            splitNumber++; // In case requested after split but before file-close event
            splitTimer.Stop();
            await Task.Run(() => writer.ObjectClose());
            if (scaledInput != null)
            {
                await Task.Run(() => scaledInput.ObjectClose());
            }
        }

        /// <summary>
        /// Falls back to 640x480 only when GetResolution throws NotImplementedException; other
        /// exceptions propagate. If Helpers.Encoding.GetBitrate returns 8, the result is "8M".
        /// </summary>
        private string GetBitrate(IMObject input, string codec)
        {
            var resolution = new Size(640, 480);
            try
            {
                resolution = input.GetResolution();
            }
            catch (NotImplementedException)
            {   // We don't know what type of objects could come in so let's just revert to default resolution
            }
            return Helpers.Encoding.GetBitrate(resolution, codec) + "M";
        }

        /// <summary>
        /// Uses this instance's writer, so the query also applies GetCodecs' format settings to
        /// that writer.
        /// </summary>
        private IEnumerable<string> GetCodecsPrivate()
        {
            if (!codecs.Any())
            {
                codecs = GetCodecs(writer);
            }
            return codecs;
        }

        /// <summary>
        /// Prefers H.265 over H.264. Here any name containing "NVEnc H.264" counts, lossless
        /// variants included, and the fallback is the software mpeg4 codec.
        /// </summary>
        private string GetDefaultCodec()
        {
            var codecs = GetCodecsPrivate();
            if (codecs.Any(e => e.Contains("NVEnc H.265"))) return "n265";
            if (codecs.Any(e => e.Contains("NVEnc H.264"))) return "n264";
            return "mpeg4";
        }

        /// <summary>
        /// Tells listeners why recording ended before stopping the writer.
        /// </summary>
        private async void RecordingStats_BufferExceeded(object sender, EventArgs e)
        {
            TransportAborted?.Invoke(this, "ErrorCode:0005 Buffer exceeded, recording stopped.\nEither the transfer speed of the drive you are attempting to record to is too low or you have exceeded the resource capabilities of the computer.\nPlease lower bitrate or reduce the number of simultaneous recordings.\nIf you require assistance please contact support@videorecorder.example");
            await StopAsync();
        }

        private void RecordingStats_RecordingDurationChanged(object sender, TimeSpan e) => RecordingDuration = e;

        /// <summary>
        /// Reports the current Path as completed before stopping, so listeners can deal with the
        /// partial file.
        /// </summary>
        private async void RecordingStats_RecordingError(object sender, EventArgs e)
        {
            TransportAborted?.Invoke(this, "The file isn't getting any bigger. Please try again.");
            FileCompleted?.Invoke(this, Path);
            await StopAsync();
        }

        /// <summary>
        /// The restart goes back through the two-argument StartAsync, so the codec is chosen again
        /// and a new sessionId is created.
        /// </summary>
        private async Task RestartAsync()
        {
            await StopAsync();
            await StartAsync();
        }

        private void SplitTimer_Elapsed(object sender, ElapsedEventArgs e) => Split();

        /// <summary>
        /// Reuses the stored factory and unscaled input; those are set only by the two-argument
        /// StartAsync.
        /// </summary>
        private Task StartAsync() => StartAsync(path, input);

        /// <summary>
        /// Handles writer events in this order: start/switch, file-close-info, file-close,
        /// disk-full, specific HRESULT parameters, then any other name containing "error". Only
        /// events that reach the end are logged as information and have pEventObject released.
        /// </summary>
        private async void SoldeNiaMultiTransportWriter_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            var header = bsEventName?.Contains("error") ?? false ? "Error" : "Information";
            var file = bsEventParam;
            if (bsEventName is "start" or "switch")  // Switch calls the event when moving to another file.
            {
                // Releases the StartAsync wait and then replaces the source, so "switch" events
                // after a split can complete it again without throwing.
                encodingStarted.SetResult();
                encodingStarted = new();
                // The timestamp comes from the time source, not the file, so VideoStarted matches
                // the clock used elsewhere.
                DateTimeOffset timeSourceNow = timeSourceService.Now();
                var videoInfo = new VideoInfo { Path = file, Created = timeSourceNow, SessionId = sessionId };
                VideoStarted?.Invoke(this, videoInfo);
                if (bsEventName == "switch")
                {
                    FileSplit?.Invoke(this, file);
                }
                else if (bsEventName == "start")
                {
                    FileStarted?.Invoke(this, file);
                }
            }

            // Needs all three fields; if any is missing, the event is logged and the handler
            // returns.
            if (bsEventName == "file-close-info")
            {
                var namematch = fileNameRegex.Match(bsEventParam);
                var startmatch = fileStartRegex.Match(bsEventParam);
                var lenmatch = fileLenRegex.Match(bsEventParam);

                if (!namematch.Success || !startmatch.Success || !lenmatch.Success)
                {
                    EventLogService.WriteEntry(nameof(SoldeNiaWriter), "File Close Info", "Failed to parse file info from string: " + bsEventParam, EventLogEntryType.Error, 1);
                    return;
                }

                string filePath = namematch.Groups[1].Value;
                string startTimeString = startmatch.Groups[1].Value;
                string videoLenString = lenmatch.Groups[1].Value;

                // Parsed with the invariant culture; an unparsable length becomes a zero duration.
                double timeInSeconds = double.TryParse(videoLenString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double time) ? time : 0.0;

                // Calculate offset between system clock and time source
                var systemNow = DateTimeOffset.Now;
                DateTimeOffset timeSourceNow = timeSourceService.Now();
                var difference = timeSourceNow - systemNow;
                // Offsets below 1 ms count as zero. A time source 2.5 s ahead moves the file start
                // 2.5 s later.
                if (Math.Abs(difference.TotalMilliseconds) < 1.0)
                  difference = TimeSpan.Zero;
                
                // The start time is parsed with the current culture; if it cannot be parsed, no
                // VideoCompleted is raised and handling moves on to the later checks.
                if (DateTime.TryParse(startTimeString, out DateTime startTime))
                {
                    DateTime correctedStartTime = startTime + difference;
                    var videoInfo = new VideoInfo()
                    {
                        Path = filePath,
                        Created = correctedStartTime,
                        Duration = TimeSpan.FromSeconds(timeInSeconds),
                        SessionId = sessionId
                    };
                    VideoCompleted?.Invoke(this, videoInfo);
                }
            }

            // A name without a _####.mp4 suffix is reported unchanged.
            if (bsEventName == "file-close")
            {
                var match = Regex.Match(file, @"(_\d{4})\.mp4"); // Matches with *_####.mp4
                if (!match.Success)
                {
                    FileCompleted?.Invoke(this, file);
                    return;
                }

                // For suffix numbering the segment is counted as splitNumber minus one, and its
                // expected on-disk suffix is double that number; e.g. splitNumber 3 gives
                // previousSplitNumber 2, so _0004.mp4 is renamed to _0002.mp4.
                var previousSplitNumber = splitNumber - 1;
                var doubledSplitSuffix = (previousSplitNumber * 2).ToString("D4");
                if (file.EndsWith("_" + doubledSplitSuffix + ".mp4"))
                {
                    file = file.Replace("_" + doubledSplitSuffix + ".mp4", $"_{previousSplitNumber:D4}.mp4");
                    try
                    {
                        // Moves from the writer's original name. If the move fails, the error is
                        // logged and no FileCompleted is raised.
                        File.Move(bsEventParam, file);
                    }
                    catch
                    {
                        EventLogService.WriteEntry(nameof(SoldeNiaWriter), "file-close", "Failed to rename the file from " + bsEventParam + " to " + file, EventLogEntryType.Error, 1);
                        return;
                    }

                    FileCompleted?.Invoke(this, file);
                    return;
                }
                // Removes the matched suffix everywhere in the name, e.g. rec_0003.mp4 with
                // splitNumber 3 becomes rec.mp4.
                var path = file.Replace(match.Groups[1].Value, string.Empty);
                if (File.Exists(path))
                {   // Files get inexplicably recorded without partials at times. 
                    // Since we are going to rename, the original exists too it will be overwritten. Rather let it fail.
                    FileCompleted?.Invoke(this, file);
                    return;
                }
                try
                {
                    // The new name is reported only after a successful move; a failed move is
                    // logged with props and not reported.
                    File.Move(bsEventParam, path);
                    FileCompleted?.Invoke(this, path);
                }
                catch
                {
                    EventLogService.WriteEntry(nameof(SoldeNiaWriter), "file-close", $"Failed to rename the file from {bsEventParam} to {path}\nProps:{props}", EventLogEntryType.Error, 1);
                }
            }

            // Listeners hear about the full disk before the writer is closed.
            if (bsEventName == "disk-full")
            {
                DiskFull?.Invoke(this, EventArgs.Empty);
                await StopAsync();
                return;
            }

            if (bsEventParam is "0x80040200" or "0x80040210") // General com error that can mean many things.
            {
                await RestartAsync();
                return;
            }

            // Logged only; recording continues.
            if (bsEventParam == "0x80010105")
            {
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe", bsEventName + ":" + bsEventParam + "\nRPC_E_SERVERFAULT - COM level error.", EventLogEntryType.Error, 1);
                return;
            }
            // Logged and then restarted with a new session.
            if (bsEventParam == "0x800706BE")
            {
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe", bsEventName + ":" + bsEventParam + "\nHRESULT_FROM_WIN32(RPC_S_CALL_FAILED) - COM level error.", EventLogEntryType.Error, 1);
                await RestartAsync();
                return;
            }

            // Occurs when attempting to record to an invalid drive.
            if (bsEventParam == "0x8007000F")
            {
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe", $"{bsEventName}:{bsEventParam}\nHRESULT_FROM_WIN32(ERROR_INVALID_DRIVE), There is probably something wrong with the file path.\nFile path:{Path}", EventLogEntryType.Error, 1);
                TransportAborted?.Invoke(this, $"ErrorCode:0006 Encoding stopped, Attempting to record to an invalid drive.\nFile path:{Path}\nProps:{props}");
                await StopAsync();
                return;
            }

            if (bsEventParam == "0x80070032") // Error illegal characters in filename, quadro issue
            {
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe", $"{bsEventName}:{bsEventParam}\nCheck for illegal characters in the filename. Otherwise possibly the GPU doesn't support n265 encoding or there is a driver fault.\nProps:{props}", EventLogEntryType.Error, 1);
                TransportAborted?.Invoke(this, "ErrorCode:0010 Encoding stopped, Check for illegal characters in the filename. Otherwise possibly the GPU doesn't support n265 encoding or there is a driver fault.\nProps:" + props);
                await StopAsync();
                return;
            }

            // Raises the abort before stopping. The input state is cast -1 when there is no stored
            // input, which is shown in the log.
            if (bsEventParam == "0x80004005")
            {
                TransportAborted?.Invoke(this, "ErrorCode:0003 Encoding stopped, Either your GPU is at it's encoding limit or your video input was interrupted.");
                var inputState = (eMState)(-1);
                input?.ObjectStateGet(out inputState);
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "EncodingStopped", $"Path: {Path}\nProps:{props}\nUseGPU: {UseGPU}\nInput: {inputState}", EventLogEntryType.Error, 1);
                await StopAsync();
                return;
            }

            // Stops before logging, so the log entry is written after the writer has closed.
            if (bsEventParam == "0x80040274")
            {
                var message = "ErrorCode:0009 Encoding Stopped (Initialization error?). Please ensure your video card drivers are up to date.\nProps:" + props;
                // We assume codec init error
                TransportAborted?.Invoke(this, message);
                await StopAsync();
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "EncodingStopped", message, EventLogEntryType.Error, 1);
                return;
            }

            // Any other error event: the writer name is added to the log if it can be read,
            // otherwise the exception is logged. The handler then aborts, reports the file and
            // stops.
            if (bsEventName?.Contains("error") ?? false)
            {
                try
                {
                    writer.WriterNameGet(out var name);
                    EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe:Error", $"{bsEventName}:{bsEventParam}.\nWriter {name} encountered an error.\nProps:{props}", EventLogEntryType.Error, 1);
                }
                catch (Exception e)
                {
                    EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe:UnknownError", $"ErrorCode: {bsEventParam}\nException:\n{e}\nInnerException:\n{e.InnerException?.Message}", EventLogEntryType.Error, 1);
                }
                TransportAborted?.Invoke(this, "ErrorCode: " + bsEventParam);
                FileCompleted?.Invoke(this, Path); // Send files anyway for cleanup
                await StopAsync();
                return;
            }

            // Exceptions from informational logging are swallowed, so they cannot end the handler.
            try
            {
                EventLogService.WriteEntry(nameof(SoldeNiaWriter), "OnEventSafe", $"{header}: {bsChannelID} - {bsEventName} - {bsEventParam}\nProps:{props}", EventLogEntryType.Information, 1);
            }
            catch { }

            // Releases the COM event object only on this final path.
            if (pEventObject != null)
            {
                MedialooksFrameConverter.ReleaseComObj(pEventObject);
            }
        }
    }
}
