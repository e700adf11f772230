/*
 * Wraps a writer as a channel recorder: it holds the recording settings, builds output paths from
 * templates, starts and stops the writer, and re-raises the writer's events with itself as sender.
 * Each settings property raises its own change event only when the value actually differs.
 * StartAsync checks the input, filename and directory before starting the writer, and moves
 * RecordingState from Stopped through Changing to Recording. Paths come from app, which prefers an
 * explicitly set filename and otherwise calls GetParsedPath. Writer failures, disk-full and stop
 * requests all funnel into StopAsync, which clears the explicit filename so the next start uses
 * templates again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using MPLATFORMLib;
using SoldeNia.Core.Interfaces;
using SoldeNia.Nexus.Services;
using SoldeNia.WPF.Features.Recording;
using DravaFen.API.Interfaces;
using SoldeNia.WPF.Shared;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.DVR.Features.Encoding;
using SymeBex.Extensions;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SoldeNia.WPF.Shared.Medialooks;

namespace DravaFen.Features.Recording
{
    /// <summary>
    /// Keeps IsRecording in step with RecordingState, so Changing counts as not recording.
    /// </summary>
    public class SoldeNiaRecorder : IRecorder, IRecordingTimer, INexusRecorder, IIntegrityElementsRecorder
    {
        /// <summary>
        /// Minutes between file splits; also forced while smart encoding is on.
        /// </summary>
        private const int DefaultSplitTime = 15;
        private readonly int channel;
        private readonly IEnumerable<IPreviewInput> inputs;
        private readonly IPathParsingService pathParsingService;
        private readonly IPathTimeParsingService pathTimeParsingService;
        private readonly SoldeNiaWriter writer;
        /// <summary>
        /// Set when the writer reports a transport abort and cleared on the next start attempt;
        /// while set, GetStatus reports "Failed" with errorMessage.
        /// </summary>
        private bool didPreviouslyFail;
        private DirectoryInfo directory;
        private string encoderValue;
        private double framerate;
        private bool isRecording;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        private bool reevaluateTagsOnSplit;
        private Size resolution;
        private bool restartOnFailure;
        private int bitrate = 1;
        private string directoryTemplate = @"${channelname}\${yyyy}\${MM}\${dd}";
        private string errorMessage = string.Empty;
        /// <summary>
        /// Explicit output path from SetFilename; when non-empty, app returns it instead of a
        /// templated path, and SetRecordingStopped empties it.
        /// </summary>
        private string filename = string.Empty;
        private string filenameTemplate = @"${HH}${mm}${ss}_${fff}";
        private bool isEmbeddingAudio = true;
        private bool isSmartEncoding = true;
        /// <summary>
        /// Read only by StartAsync, so Enable/DisableSplitting affect the next start, not a running
        /// recording.
        /// </summary>
        private bool isSplittingEnabled = true;
        /// <summary>
        /// Chooses the branch in GetParsedPath: templates under Directory, or Directory combined
        /// with filename.
        /// </summary>
        private bool isTemplatingEnabled = true;
        /// <summary>
        /// Holds the user's split time while smart encoding forces DefaultSplitTime, so it can be
        /// restored afterwards.
        /// </summary>
        private int previousSplitTime = DefaultSplitTime;
        private int splitTime = DefaultSplitTime;

        [PreferredConstructor]
        public SoldeNiaRecorder(int channel, IEnumerable<IPreviewInput> inputs, IEnumerable<string> encoders,
            SoldeNiaWriter writer, IPathParsingService pathParsingService,
            IPathTimeParsingService pathTimeParsingService)
        {
            this.channel = channel;
            this.inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
            this.pathParsingService = pathParsingService;
            this.pathTimeParsingService = pathTimeParsingService;
            Encoders = encoders ?? throw new ArgumentNullException(nameof(encoders));
            // encoderValue is still null here, so this always runs: the last listed encoder
            // becomes the default, or "mpeg4" when the list is empty.
            if (string.IsNullOrEmpty(Encoder))
            {
                List<string> encoderList = [.. Encoders];
                Encoder = encoderList.LastOrDefault() ?? "mpeg4";
            }

            // Turning smart encoding on saves the split time and forces 15 minutes; turning it off
            // restores it. Example: split 30, enable gives previous 30 and split 15; disable gives
            // 30 again.
            IsSmartEncodingChanged += (_, e) =>
            {
                if (e)
                {
                    previousSplitTime = SplitTimeMinutes;
                    SplitTimeMinutes = DefaultSplitTime;
                }
                else
                {
                    SplitTimeMinutes = previousSplitTime;
                }
            };
            // Each split-time change reaches the writer through this handler, and the next line
            // pushes the initial value once, since no change event fires for it.
            SplitTimeMinutesChanged += (_, e) => { writer?.SetSplitTime(TimeSpan.FromMinutes(e)); };
            writer?.SetSplitTime(TimeSpan.FromMinutes(SplitTimeMinutes));
            writer.RecordingDurationChanged += (_, e) => { RecordingDuration = e; };
            // Writer events are re-raised with this recorder as sender; abort and disk-full go to
            // handlers that stop recording.
            writer.DiskFull += (_, e) => { Writer_DiskFull(this, e); };
            writer.TransportAborted += (_, e) => { Writer_RecordingFailed(this, e); };
            writer.FileCompleted += (_, e) => { FileCompleted?.Invoke(this, e); };
            writer.FileSplit += (_, e) => { FileSplit?.Invoke(this, e); };
            writer.FileStarted += (_, e) => { FileStarted?.Invoke(this, e); };
            writer.VideoCompleted += Writer_VideoCompleted;
            writer.VideoStarted += Writer_VideoStarted;
        }

        public event EventHandler<int> BitrateChanged;
        public event EventHandler<DirectoryInfo> DirectoryChanged;
        public event EventHandler<string> DirectoryTemplateChanged;
        public event EventHandler<string> EncoderChanged;
        public event EventHandler<string> Error;
        public event EventHandler<string> FileCompleted;
        public event EventHandler<string> FilenameTemplateChanged;
        public event EventHandler<string> FileSplit;
        public event EventHandler<string> FileStarted;
        public event EventHandler<double> FrameRateChanged;
        public event EventHandler<bool> IsEmbeddingAudioChanged;

        public event EventHandler<bool> IsRecordingChanged;

        public event EventHandler<bool> IsSmartEncodingChanged;
        public event EventHandler<string> PathTimeParsed;
        public event EventHandler<TimeSpan> RecordingDurationChanged;
        public event EventHandler RecordingStarted;
        public event EventHandler<RecordingStates> RecordingStateChanged;
        public event EventHandler RecordingStopped;
        public event EventHandler<bool> ReevaluateTagsOnSplitChanged;
        public event EventHandler<Size> ResolutionChanged;
        public event EventHandler<bool> RestartOnFailureChanged;
        public event EventHandler<int> SplitTimeMinutesChanged;
        public event EventHandler<VideoInfo> VideoCompleted;
        public event EventHandler<VideoInfo> VideoStarted;

        public int Bitrate
        {
            get => bitrate;
            set
            {
                if (bitrate == value)
                {
                    return;
                }

                // The equality test uses the raw value, but the stored value is clamped to 1..100:
                // 250 stores 100 and 0 stores 1. The clamped value is what StartAsync sends as
                // "{Bitrate}M".
                bitrate = value.Clamp(1, 100);
                BitrateChanged?.Invoke(this, bitrate);
            }
        }

        public DirectoryInfo Directory
        {
            get => directory;
            set
            {
                if (directory == value)
                {
                    return;
                }

                directory = value;
                DirectoryChanged?.Invoke(this, value);
            }
        }

        public string DirectoryTemplate
        {
            get => directoryTemplate;
            set
            {
                if (directoryTemplate == value)
                {
                    return;
                }

                directoryTemplate = value;
                DirectoryTemplateChanged?.Invoke(this, value);
            }
        }

        public string Encoder
        {
            get => encoderValue;
            set
            {
                if (encoderValue == value)
                {
                    return;
                }

                encoderValue = value;
                EncoderChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Values offered for FrameRate; the first entry is 0. It is excluded from JSON, as are
        /// Encoders, Resolutions and Inputs.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<double> FrameRates { get; } = [
            0,
            60,
            59.94,
            50,
            30,
            29.97,
            25,
            20,
            15,
            5
        ];

        [JsonIgnore]
        public IEnumerable<string> Encoders { get; }

        public string FilenameTemplate
        {
            get => filenameTemplate;
            set
            {
                if (filenameTemplate == value)
                {
                    return;
                }

                filenameTemplate = value;
                FilenameTemplateChanged?.Invoke(this, value);
            }
        }

        public double FrameRate
        {
            get => framerate;
            set
            {
                if (framerate == value)
                {
                    return;
                }

                framerate = value;
                FrameRateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Values offered for Resolution; the first entry is default, a 0×0 size.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Size> Resolutions { get; } = [
            default,
            new Size(3840, 2160),
            new Size(1920, 1080),
            new Size(1280, 720),
            new Size(720, 576),
            new Size(720, 480)
        ];

        [JsonIgnore]
        public IEnumerable<IPreviewInput> Inputs => inputs;

        public bool IsEmbeddingAudio
        {
            get => isEmbeddingAudio;
            set
            {
                if (isEmbeddingAudio == value)
                {
                    return;
                }

                isEmbeddingAudio = value;
                IsEmbeddingAudioChanged?.Invoke(this, value);
            }
        }

        public bool IsRecording
        {
            get => isRecording;
            private set
            {
                if (isRecording == value)
                {
                    return;
                }

                isRecording = value;
                IsRecordingChanged?.Invoke(this, value);
            }
        }

        public bool IsSmartEncoding
        {
            get => isSmartEncoding;
            set
            {
                if (isSmartEncoding == value)
                {
                    return;
                }

                isSmartEncoding = value;
                IsSmartEncodingChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// The writer's current output path, or empty when there is no writer.
        /// </summary>
        public string Path => writer?.Path ?? string.Empty;

        public IPathParsingService PathParsingService => pathParsingService;

        /// <summary>
        /// Null when no directory is set.
        /// </summary>
        public string ProjectPath => Directory?.FullName;

        [JsonIgnore]
        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (recordingDuration == value)
                {
                    return;
                }

                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, value);
            }
        }

        [JsonIgnore]
        public RecordingStates RecordingState
        {
            get => recordingState;
            private set
            {
                if (recordingState == value)
                {
                    return;
                }

                recordingState = value;
                // IsRecording is derived here, so its change event fires before
                // RecordingStateChanged.
                IsRecording = value == RecordingStates.Recording;
                RecordingStateChanged?.Invoke(this, value);
            }
        }

        public bool ReevaluateTagsOnSplit
        {
            get => reevaluateTagsOnSplit;
            set
            {
                if (reevaluateTagsOnSplit == value)
                {
                    return;
                }

                reevaluateTagsOnSplit = value;
                ReevaluateTagsOnSplitChanged?.Invoke(this, value);
            }
        }

        public Size Resolution
        {
            get => resolution;
            set
            {
                if (resolution == value)
                {
                    return;
                }

                resolution = value;
                ResolutionChanged?.Invoke(this, value);
            }
        }

        public bool RestartOnFailure
        {
            get => restartOnFailure;
            set
            {
                if (restartOnFailure == value)
                {
                    return;
                }

                restartOnFailure = value;
                RestartOnFailureChanged?.Invoke(this, value);
            }
        }

        public int SplitTimeMinutes
        {
            get => splitTime;
            set
            {
                if (splitTime == value)
                {
                    return;
                }

                splitTime = value;
                SplitTimeMinutesChanged?.Invoke(this, value);
            }
        }

        public void ClearDirectory()
        {
            Directory = null;
        }

        public void DisableSplitting()
        {
            isSplittingEnabled = false;
        }

        public void DisableTemplating()
        {
            isTemplatingEnabled = false;
        }

        public void EnableSplitting()
        {
            isSplittingEnabled = true;
        }

        public void EnableTemplating()
        {
            isTemplatingEnabled = true;
        }

        /// <summary>
        /// Returns the filename template, not the explicit path set by SetFilename.
        /// </summary>
        public string GetFilename()
        {
            return FilenameTemplate;
        }

        /// <summary>
        /// A stored failure takes precedence over the state until the next StartAsync clears it.
        /// </summary>
        public string GetStatus()
        {
            if (didPreviouslyFail)
            {
                return $"Failed\n{errorMessage}";
            }

            return RecordingState switch
            {
                _ when RecordingState is RecordingStates.Recording => "Recording",
                _ when RecordingState is RecordingStates.Stopped => "Stopped",
                _ when RecordingState is RecordingStates.Changing => "Changing State",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// A null directory is ignored. The property is assigned before creation is attempted, so
        /// it keeps the new value even if creation fails and the Error event is raised.
        /// </summary>
        public void SetDirectory(DirectoryInfo directory)
        {
            if (directory == null)
            {
                return;
            }

            Directory = directory;
            if (!Directory.Exists)
            {
                try
                {
                    Directory.Create();
                }
                catch (Exception e)
                {
                    Error?.Invoke(this,
                        $@"Failed to create directory {Directory.FullName}. If {Directory.Root} is a mapped drive, please use the UNC path instead.");
                    EventLogService.WriteEntry(nameof(SoldeNiaRecorder),
                        $"Failed to create directory {Directory.FullName}.\n{e}",
                        EventLogEntryType.Error);
                    return;
                }
            }

            // While recording, the writer is given GetParsedPath as a path source, so the new
            // directory takes effect without restarting.
            if (IsRecording)
            {
                writer.SetPath(() => GetParsedPath());
            }
        }

        /// <summary>
        /// The file's parent becomes Directory and the full path becomes the explicit filename that
        /// app returns. The writer's path is reset here only when recording and the parent folder
        /// is missing.
        /// </summary>
        public void SetFilename(string fileName)
        {
            FileInfo file = new(fileName);
            Directory = file.Directory;
            filename = fileName;
            if (IsRecording && !Directory.Exists)
            {
                Directory.Create();
                writer.SetPath(() => fileName);
            }
        }

        /// <summary>
        /// Unlike SetFilename, the file name (extension included) becomes FilenameTemplate, so the
        /// templated path is used. GetParsedPath does not append .mp4 again to a name that already
        /// ends with it.
        /// </summary>
        public void SetFilenameIE(string fileName)
        {
            FileInfo file = new(fileName);
            Directory = file.Directory;
            FilenameTemplate = file.Name;
            if (IsRecording && !Directory.Exists)
            {
                Directory.Create();
                writer.SetPath(() => fileName);
            }
        }

        /// <summary>
        /// The extension is stripped before storing: "clip.mp4" becomes "clip", and GetParsedPath
        /// later adds ".mp4".
        /// </summary>
        public void SetPrefix(string prefix)
        {
            FileInfo file = new(prefix);
            if (!string.IsNullOrEmpty(file.Extension))
            {
                FilenameTemplate = file.Name.Replace(file.Extension, string.Empty);
            }
            else
            {
                FilenameTemplate = prefix;
            }

            if (IsRecording)
            {
                writer.SetPath(() => GetParsedPath());
            }
        }

        public void Split(string name)
        {
            writer?.Split(name);
        }

        public void Split()
        {
            writer?.Split();
        }

        public async Task StartAsync()
        {
            // Prefers an input already started. Only when none is and at least one has IsStarted
            // null does it poll, up to 7 times at 250 ms (about 1.75 s). Otherwise a missing input
            // throws immediately.
            IPreviewInput input = Inputs.FirstOrDefault(i => i.IsStarted == true);
            if (Inputs.Any(i => i.IsStarted == null) && input == null)
            {
                int attempts = 0;
                while ((input = Inputs.FirstOrDefault(i => i.IsStarted == true)) == null && attempts < 7)
                {
                    await Task.Delay(250);
                    attempts++;
                }
            }

            if (input == null)
            {
                throw new NullReferenceException(nameof(input));
            }

            // Both checks run before RecordingState changes, so these early returns leave the
            // state untouched.
            if (string.IsNullOrEmpty(FilenameTemplate))
            {
                Error?.Invoke(this, "You must enter a filename before recording video");
                return;
            }

            if (Directory == null)
            {
                Error?.Invoke(this, "Please select a directory before recording video");
                return;
            }

            RecordingState = RecordingStates.Changing;
            // The existence check runs on a worker thread, presumably to keep the caller's thread
            // free on slow drives. A failed create resets the state to Stopped before reporting.
            if (!await Task.Run(() => System.IO.Directory.Exists(Directory.FullName)))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(Directory.FullName);
                }
                catch
                {
                    SetRecordingStopped();
                    Error?.Invoke(this, $"ErrorCode:0002 The directory {Directory.FullName} doesn't exist and couldn't be created. Does the drive exist and do you have permission to create the folder?");
                    return;
                }
            }

            // Rechecked after creation; if the folder still is not there, recording stops without
            // an error message.
            if (!System.IO.Directory.Exists(Directory.FullName))
            {
                SetRecordingStopped();
                return;
            }

            try
            {
                didPreviouslyFail = false;
                writer.IsSplittingEnabled = isSplittingEnabled;
                // Smart encoding lets the writer choose its own settings; otherwise the encoder,
                // bitrate such as "5M", resolution and frame rate are passed explicitly. app is
                // handed over as the path source in both cases.
                if (IsSmartEncoding)
                {
                    await writer.StartAsync(app, input.GetMObject());
                }
                else
                {
                    await writer.StartAsync(app, input.GetMObject(), Encoder, $"{Bitrate}M", Resolution, FrameRate, string.Empty);
                }
            }
            catch
            {
                SetRecordingStopped();
                Error?.Invoke(this, "Recording failed to start.");
                return;
            }

            // Applied only after the writer has started; the split setting was handed to the
            // writer before its start, which starts the split timer only when it is on.
            writer.ReevaluateTagsOnSplit = ReevaluateTagsOnSplit;
            // If splitting was off at start, the writer is also told explicitly to disable
            // splitting.
            if (!isSplittingEnabled)
            {
                writer.DisableSplitting();
            }

            RecordingState = RecordingStates.Recording;
            RecordingStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the explicit path first. If already recording, SetFilename alone redirects the
        /// writer and no second start happens.
        /// </summary>
        public async Task StartAsync(string filename)
        {
            SetFilename(filename);
            if (!IsRecording)
            {
                await StartAsync();
            }
        }

        /// <summary>
        /// Sets base directory, directory template and extension-stripped filename template, then
        /// starts if not recording. The existence check combines the unparsed template with the
        /// base, and the writer is re-pointed only when that folder was missing while recording.
        /// </summary>
        public async Task StartAsync(string baseDirectory, string directoryTemplate, string filenameTemplate)
        {
            FileInfo file = new(filenameTemplate);
            Directory = new DirectoryInfo(baseDirectory);
            DirectoryTemplate = directoryTemplate;
            if (!string.IsNullOrEmpty(file.Extension))
            {
                FilenameTemplate = file.Name.Replace(file.Extension, string.Empty);
            }
            else
            {
                FilenameTemplate = filenameTemplate;
            }

            DirectoryInfo directory = new(System.IO.Path.Combine(baseDirectory, directoryTemplate));
            if (IsRecording && !directory.Exists)
            {
                directory.Create();
                writer.SetPath(() => GetParsedPath());
            }

            if (!IsRecording)
            {
                await StartAsync();
            }
        }

        /// <summary>
        /// Only a Recording state moves to Changing; otherwise the state stays until the writer
        /// stops, after which it becomes Stopped and the explicit filename is cleared.
        /// </summary>
        public async Task StopAsync()
        {
            if (RecordingState == RecordingStates.Recording)
            {
                RecordingState = RecordingStates.Changing;
            }

            if (writer == null)
            {
                return;
            }

            await writer.StopAsync();
            SetRecordingStopped();
            RecordingStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops recording and returns the file path of the video that was recorded.
        /// </summary>
        public async Task<string> StopRecordingAsync()
        {
            // The handler is attached before stopping, so a FileCompleted raised during StopAsync
            // is captured. TrySetResult lets whichever comes first, the file path or the timeout,
            // decide the result.
            var tcs = new TaskCompletionSource<string>();

            void OnFileCompleted(object sender, string filePath)
            {
                FileCompleted -= OnFileCompleted;
                tcs.TrySetResult(filePath);
            }

            FileCompleted += OnFileCompleted;
            await StopAsync();

            // Timeout: if FileCompleted doesn't fire within 5 seconds, return empty string
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                tcs.TrySetResult(string.Empty);
                FileCompleted -= OnFileCompleted;
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Grabs the current frame of the first started input and returns it as PNG bytes. The
        /// frame is released and its COM object freed only after the image has been encoded.
        /// </summary>
        public byte[] TakeStill()
        {
            IPreviewInput input = Inputs.FirstOrDefault(i => i.IsStarted == true);
            if (input == null)
            {
                throw new NullReferenceException(nameof(input));
            }

            input.GetMObject().ObjectFrameGet(out MFrame frame, string.Empty);
            frame.FrameVideoGetHbitmap(out long bitmapHandle);
            using Bitmap image = Image.FromHbitmap(new IntPtr(bitmapHandle));
            using MemoryStream stream = new();
            image.Save(stream, ImageFormat.Png);
            byte[] aux = stream.ToArray();
            frame.FrameRelease();
            MedialooksFrameConverter.ReleaseComObj(frame);

            return aux;
        }

        /// <summary>
        /// Returns a full path or null if a templated directory cannot be created. Example: root
        /// C:\Rec, directory template ${channelname}\${yyyy}\${MM}\${dd} and filename template
        /// ${HH}${mm}${ss}_${fff} combine to
        /// C:\Rec\${channelname}\${yyyy}\${MM}\${dd}\${HH}${mm}${ss}_${fff}.mp4 before the tokens
        /// are resolved.
        /// </summary>
        private string GetParsedPath()
        {
            string path = string.Empty;
            string directoryName = string.Empty;
            if (isTemplatingEnabled)
            {
                string root = Directory.FullName;
                string fileName = FilenameTemplate;
                if (!fileName.EndsWith(".mp4"))
                {
                    fileName += ".mp4";
                }

                // Slashes are trimmed from both templates so Path.Combine does not treat either as
                // rooted and discard the root.
                path = System.IO.Path.Combine(root, directoryTemplate.Trim('/', '\\'), fileName.Trim('/', '\\'));
                // Time tokens are resolved first, and PathTimeParsed reports that intermediate
                // path before the remaining tokens are parsed.
                path = pathTimeParsingService.ParseTime(path);
                PathTimeParsed?.Invoke(this, path);
                path = pathParsingService.Parse(path);
                directoryName = System.IO.Path.GetDirectoryName(path);
                if (!System.IO.Directory.Exists(directoryName))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(directoryName);
                    }
                    catch
                    {
                        Error?.Invoke(this, $"ErrorCode:0002 The directory {directoryName} doesn't exist and couldn't be created. Does the drive exist and do you have permission to create the folder?");
                        return null;
                    }
                }
            }
            else
            {
                path = System.IO.Path.Combine(Directory.FullName, filename);
                directoryName = Directory.FullName;
            }

            // On a name clash, an underscore and a 17-digit local timestamp are appended and the
            // extension becomes .mp4. Each new name is checked again until it is unused.
            while (File.Exists(path))
            {
                path = System.IO.Path.Combine(directoryName,
                    $"{System.IO.Path.GetFileNameWithoutExtension(path)}_{DateTime.Now:yyyyMMddHHmmssfff}.mp4");
            }

            return path;
        }

        /// <summary>
        /// Clearing filename makes app fall back to templates on the next start.
        /// </summary>
        private void SetRecordingStopped()
        {
            RecordingState = RecordingStates.Stopped;
            filename = string.Empty;
        }

        /// <summary>
        /// Stops first, then reports the drive root of Directory as full.
        /// </summary>
        private async void Writer_DiskFull(object sender, EventArgs e)
        {
            await StopAsync();
            Error?.Invoke(this, $"The drive {Directory.Root} is full. Please clear up space or switch to another drive.");
        }

        /// <summary>
        /// Records the failure for GetStatus and logs it, then stops. With RestartOnFailure, a new
        /// start is fired without awaiting; otherwise the Error event carries a path built from the
        /// current settings, or "Unknown" if building it throws.
        /// </summary>
        private async void Writer_RecordingFailed(object sender, string e)
        {
            didPreviouslyFail = true;
            errorMessage = e;
            EventLogService.WriteEntry(nameof(SoldeNiaRecorder),
                $"Writer_RecordingFailed",
                $"Message: {e}\nPath: {Path}\n", EventLogEntryType.Error);
            await StopAsync();
            if (!RestartOnFailure)
            {
                string path = "Unknown";
                try
                {
                    path = GetParsedPath();
                }
                catch (Exception ex)
                {
                    EventLogService.WriteEntry(nameof(SoldeNiaRecorder), "Writer_RecordingFailed", $"Failed to get parsed path.\n{ex}",
                        EventLogEntryType.Error);
                }

                Error?.Invoke(this, "The recording failed for " + path + "\n" + e);
            }
            else
            {
                // Not awaited, so any exception from this restart is not observed here.
                _ = StartAsync();
            }
        }

        /// <summary>
        /// Both video events are stamped with this recorder's channel before being passed on.
        /// </summary>
        private void Writer_VideoCompleted(object sender, VideoInfo e)
        {
            e.ChannelNumber = channel;
            VideoCompleted?.Invoke(this, e);
        }

        private void Writer_VideoStarted(object sender, VideoInfo e)
        {
            e.ChannelNumber = channel;
            VideoStarted?.Invoke(this, e);
        }

        /// <summary>
        /// Path source handed to the writer: the explicit filename when one is set, otherwise a
        /// freshly parsed templated path (null if its folder cannot be created).
        /// </summary>
        private string app()
        {
            if (string.IsNullOrEmpty(filename))
            {
                return GetParsedPath();
            }

            return filename;
        }
    }
}
