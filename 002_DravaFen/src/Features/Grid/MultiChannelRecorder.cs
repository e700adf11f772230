using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.API.Shared.Dispatch;
using DravaFen.Features.Recording;
using SymeBex;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace DravaFen.Features.Grid
{
    /// <summary>
    /// Drives several channel recorders as one session, so a single start, stop or split applies to
    /// every channel and one timer reports the session duration.
    /// </summary>
    public class MultiChannelRecorder : IRecorder
    {
        private readonly IGridModeTracker gridModeTracker;
        private readonly IEnumerable<SoldeNiaRecorder> recorders;
        private readonly PrecisionTimer timer;
        private string filename;
        private bool isRecording;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;

        /// <summary>
        /// Handlers are attached once here and never detached, so this instance stays reachable
        /// from every recorder it was given.
        /// </summary>
        public MultiChannelRecorder(IEnumerable<SoldeNiaRecorder> recorders, IGridModeTracker gridModeTracker)
        {
            this.recorders = recorders;
            this.gridModeTracker = gridModeTracker;

            timer = new PrecisionTimer();
            timer.Tick += Timer_Tick;

            foreach (SoldeNiaRecorder r in recorders)
            {
                r.IsRecordingChanged += Recorder_IsRecordingChanged;
                r.FileSplit += Recorder_FileSplit;
                r.FileCompleted += Recorder_FileCompleted;
                r.FileStarted += Recorder_FileStarted;
                r.Error += Recorder_Error;
            }
        }

        /// <summary>
        /// Fires when <see cref="IsRecording"/> changes.
        /// </summary>
        public event EventHandler<bool> IsRecordingChanged;
        public event EventHandler<string> OnFileEvent;

        /// <summary>
        /// Fires when <see cref="RecordingDuration"/> changes.
        /// </summary>
        public event EventHandler<TimeSpan> RecordingDurationChanged;

        /// <summary>
        /// Fires when <see cref="RecordingState"/> changes.
        /// </summary>
        public event EventHandler<RecordingStates> RecordingStateChanged;

        /// <summary>
        /// Fires when the recording session starts.
        /// </summary>
        public event EventHandler<string> SessionStarted;

        /// <summary>
        /// When the recording is splitting to a new file.
        /// </summary>
        public event EventHandler Splitting;

        /// <summary>
        /// Whether or not the recorder is recording.
        /// </summary>
        public bool IsRecording
        {
            get => isRecording;
            private set
            {
                if (isRecording == value) return;
                isRecording = value;
                IsRecordingChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// The duration of the recording session. May be different from individual recording durations because of ending and starting differences.
        /// </summary>
        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (recordingDuration == value) return;
                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Represents the current state of the recording. E.g., stopped, recording, or waiting.
        /// </summary>
        public RecordingStates RecordingState
        {
            get => recordingState;
            private set
            {
                if (recordingState == value) return;
                recordingState = value;
                IsRecording = value == RecordingStates.Recording;
                RecordingStateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// When invoked, gets the current filename that would be written to if <see cref="StartAsync"/> were to be called.
        /// </summary>
        public string GetFilename()
        {
            return filename;
        }
        public Dictionary<int, RecordingStates> GetRecordingStates()
        {
            // Keys are the position of each recorder in the sequence, so channel numbering follows
            // the order the recorders were supplied in.
            return recorders.ToDictionary(r => Array.IndexOf(recorders.ToArray(), r), r => r.RecordingState);
        }

        /// <summary>
        /// Sets the filename that will be used when starting. Do not include the extension.
        /// </summary>
        /// <param name="filename">The path to store the stream at. Do not include the extension.</param>
        public void SetFilename(string filename)
        {
            this.filename = filename;
        }

        /// <summary>
        /// Splits the recording for files that are actively recording.
        /// </summary>
        public void Split(string directory)
        {
            // Stays empty when no recorder is recording, and SessionStarted is then raised with an
            // empty path; otherwise it carries the path of the last recorder split.
            string split = string.Empty;
            foreach (SoldeNiaRecorder r in recorders.Where(r => r.IsRecording))
            {
                split = r.PathParsingService.Parse(filename);
                // Swaps the parsed directory for the given one by text replacement, so every
                // occurrence of that directory text in the path is replaced.
                split = split.Replace(Path.GetDirectoryName(split), directory);

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                r.Split(split);
            }
            SessionStarted?.Invoke(this, split);
            Splitting?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Splits the recording for files that are actively recording.
        /// </summary>
        public void Split()
        {
            string split = string.Empty;
            foreach (SoldeNiaRecorder r in recorders.Where(r => r.IsRecording))
            {
                split = r.PathParsingService.Parse(filename);
                string directory = Path.GetDirectoryName(split);


                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                r.Split(split);
            }
            SessionStarted?.Invoke(this, split);
            Splitting?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts the recording session which begins the recording process.
        /// </summary>
        /// <returns>A Task to wait on.</returns>
        public async Task StartAsync()
        {
            RecordingState = RecordingStates.Waiting;

            string parsedFilename = string.Empty;

            // A template without a channel placeholder gives every recorder the same path; those
            // starts are awaited one by one with a longer gap between them.
            bool sameFilename = !filename.Contains("${channel");
            // Only recorders with at least one started input take part; the rest stay idle for the
            // whole session.
            foreach (SoldeNiaRecorder r in recorders.Where(r => r.Inputs.Any(i => i.IsStarted == true)))
            {
                // Per-recorder splitting and templating are turned off while the session runs, so
                // splits happen only through this class; StopAsync turns them back on.
                r.DisableSplitting();
                r.DisableTemplating();
                parsedFilename = r.PathParsingService.Parse(filename);
                r.FilenameTemplate = parsedFilename;

                if (sameFilename)
                {
                    await r.StartAsync(parsedFilename);
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
                else
                {
                    // Not awaited, so channels start close together; start failures surface only
                    // through the Error event.
                    r.StartAsync(parsedFilename); // Shortcut to not capture start.
                    await Task.Delay(TimeSpan.FromMilliseconds(10));
                }
            }

            // The duration timer starts only after every recorder has been asked to start, so the
            // session duration can differ from each file's length.
            timer.Start();

            RecordingState = RecordingStates.Recording;

            SessionStarted?.Invoke(this, parsedFilename);
        }
        /// <summary>
        /// Stops the recording session which ends the recording process.
        /// </summary>
        /// <returns>A Task to wait on.</returns>
        public async Task StopAsync()
        {
            timer.Stop();
            // Waiting is set first so a recorder dropping out during the stop loop does not
            // trigger a second StopAsync from Recorder_IsRecordingChanged.
            RecordingState = RecordingStates.Waiting;

            foreach (SoldeNiaRecorder r in recorders)
            {
                // Not awaited; the state becomes Stopped before the recorders have actually
                // finished.
                if (r.IsRecording)
                    r.StopAsync();
                r.EnableSplitting();
                r.EnableTemplating();
            }

            RecordingState = RecordingStates.Stopped;
        }

        private void Recorder_Error(object sender, string e)
        {
            // Events are ignored while grid mode is inactive, so recorders driven elsewhere do not
            // stop or report through this session.
            if (!gridModeTracker.IsActive) return;

            StopAsync();

            var recorder = (SoldeNiaRecorder)sender;

            OnFileEvent?.Invoke(sender, "Error," + e);
        }

        private void Recorder_FileCompleted(object sender, string e)
        {
            if (!gridModeTracker.IsActive) return;
            OnFileEvent?.Invoke(sender, "File Completed," + e);
        }

        private void Recorder_FileSplit(object sender, string e)
        {
            if (!gridModeTracker.IsActive) return;

            // Only the first recorder raises Splitting, so one split across every channel reports
            // once rather than once per channel.
            if (sender == recorders.First())
                Splitting?.Invoke(this, EventArgs.Empty);

            OnFileEvent?.Invoke(sender, "File Split," + e);
        }
        private void Recorder_FileStarted(object sender, string e)
        {
            if (!gridModeTracker.IsActive) return;

            OnFileEvent?.Invoke(sender, "File Started," + e);
        }

        private void Recorder_IsRecordingChanged(object sender, bool e)
        {
            if (!gridModeTracker.IsActive) return;

            // Any channel that stops on its own while recording ends the whole session.
            if (!e && RecordingState == RecordingStates.Recording)
                StopAsync();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            RecordingDuration = timer.Duration;
        }
    }
}
