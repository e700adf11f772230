/*
 * Drives synchronized multichannel recording. It builds a time-stamped .mp4 path from the grid
 * directory template and hands it to the multichannel recorder. It then splits the recording onto
 * new files on a periodic timer, or when the directory template changes during a recording. The
 * recorder's state, duration and error file events are relayed as this service's own events.
 * Directory sync services stop listening for the length of a recording. Each time the path is
 * recomputed, the framegrabber's stills directory and the DirectorySet notification are refreshed
 * too.
 */
using SoldeNia.WPF.Features.Eventing.Interfaces;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using DravaFen.Features.Stills;
using DravaFen.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.Grid
{
    public class SyncRecordingService : IInspectionDirectoryService
    {
        private readonly MultiChannelRecorder recorder;
        private readonly PathService pathService;
        private readonly GridPathSourceService gridPathSourceService;
        private readonly ITimeSourceService timeSourceService;
        private readonly MultiChannelFramegrabberVM framegrabber;
        /// <summary>
        /// May be null; starting and stopping skip the listening toggle in that case.
        /// </summary>
        private readonly RecordingDirectorySyncService[] recordingDirectorySyncServices;
        private readonly EventsService eventsService;
        private readonly IProjectContext projectContext;

        /// <summary>
        /// Starts at 15 minutes to match splitTimeMinutes; the SplitTimeMinutes setter keeps the
        /// two in step afterwards.
        /// </summary>
        private System.Timers.Timer splitTimer = new System.Timers.Timer(TimeSpan.FromMinutes(15).TotalMilliseconds);
        private int splitTimeMinutes = 15;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        /// <summary>
        /// When true, each timed split first recomputes the time-stamped path; when false, the
        /// split reuses the filename already stored on the recorder.
        /// </summary>
        private bool reevaluateTags = true;

        public SyncRecordingService(MultiChannelRecorder recorder, PathService pathService, GridPathSourceService gridPathSourceService, ITimeSourceService timeSourceService, MultiChannelFramegrabberVM framegrabber, RecordingDirectorySyncService[] recordingDirectorySyncServices, EventsService eventsService, IProjectContext projectContext)
        {
            this.recorder = recorder;
            this.pathService = pathService;
            this.gridPathSourceService = gridPathSourceService;
            this.timeSourceService = timeSourceService;
            this.framegrabber = framegrabber;
            this.recordingDirectorySyncServices = recordingDirectorySyncServices;
            this.eventsService = eventsService;
            this.projectContext = projectContext;

            gridPathSourceService.DirectoryTemplateChanged += GridPathSourceService_DirectoryTemplateChanged;
            recorder.RecordingStateChanged += Recorder_RecordingStateChanged;
            recorder.RecordingDurationChanged += Recorder_RecordingDurationChanged;
            recorder.OnFileEvent += Recorder_OnFileEvent;

            splitTimer.Elapsed += SplitTimer_Tick;
        }



        public event EventHandler<DirectoryInfo> DirectorySet;
        public event EventHandler<TimeSpan> RecordingDurationChanged;
        public event EventHandler<string> RecordingError;
        public event EventHandler<RecordingStates> RecordingStateChanged;
        public event EventHandler<bool> ReevaluateTagsChanged;
        public event EventHandler<int> SplitTimeMinutesChanged;

        public bool IsRecording => recorder.IsRecording;
        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (recordingDuration == value) return;
                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, recordingDuration);
            }
        }
        public RecordingStates RecordingState
        {
            get => recordingState;
            private set
            {
                if (recordingState == value) return;
                recordingState = value;
                RecordingStateChanged?.Invoke(this, recordingState);
            }
        }
        public bool ReevaluateTags
        {
            get => reevaluateTags;
            set
            {
                if (reevaluateTags == value) return;
                reevaluateTags = value;
                ReevaluateTagsChanged?.Invoke(this, reevaluateTags);
            }
        }

        public int SplitTimeMinutes
        {
            get => splitTimeMinutes;
            set
            {
                // Values below 1 are raised to 1, so the interval is never under a minute. For
                // example, setting 0 while the value is 15 stores 1 and sets the interval to 60000
                // ms.
                if (value < 1) value = 1;
                if (splitTimeMinutes == value) return;

                splitTimeMinutes = value;
                // Changing Interval on a running System.Timers.Timer restarts its countdown from
                // the new value.
                splitTimer.Interval = TimeSpan.FromMinutes(splitTimeMinutes).TotalMilliseconds;
                SplitTimeMinutesChanged?.Invoke(this, splitTimeMinutes);
            }
        }

        public Dictionary<int, RecordingStates> GetRecordingStates()
        {
            return recorder.GetRecordingStates();
        }

        public bool IsPathValid()
        {
            // Only the validity result is used; the out value from the path service is discarded.
            return pathService.IsPathValid(out _);
        }

        public async Task SetInspectionDirectoryAsync(string directory)
        {
            if (string.IsNullOrEmpty(directory)) return;

            // Removes the base directory to leave a relative template. For example, base B and
            // input B\Job give \Job. Replace removes every occurrence, not just a leading one.
            string baseDirectory = directory.Replace(gridPathSourceService.BaseDirectory, string.Empty);

            // If the path source raises DirectoryTemplateChanged in response, an active recording
            // splits into the new directory.
            gridPathSourceService.SetDirectoryTemplate(baseDirectory);
        }

        public async Task StartRecordingAsync()
        {
            // An invalid path makes the method return without starting the recorder or the split
            // timer.
            if (!pathService.IsPathValid(out _)) return;

            if (recordingDirectorySyncServices != null)
            {
                // Listening stays off for the whole recording and is turned back on in
                // StopRecordingAsync.
                foreach (var s in recordingDirectorySyncServices)
                    s.IsListening = false;
            }

            // The filename must be stored before recorder.StartAsync, because the recorder parses
            // that stored filename for each channel.
            SetVideosDirectory();
            
            await recorder.StartAsync();
            // The split timer starts only after recorder.StartAsync completes, so the first
            // interval counts from the start of the session.
            splitTimer.Start();
        }

        public async Task StopRecordingAsync()
        {
            // The timer is stopped before the recorder so that no further tick splits files during
            // shutdown.
            splitTimer.Stop();
            await recorder.StopAsync();

            if (recordingDirectorySyncServices == null) return;

            foreach (var s in recordingDirectorySyncServices)
                s.IsListening = true;
        }

        private void GridPathSourceService_DirectoryTemplateChanged(object sender, string e)
        {
            // Template changes while idle are ignored; the next start picks up the new template
            // through SetVideosDirectory.
            if (!recorder.IsRecording) return;
            SetVideosDirectory();
            // The parameterless Split takes the directory from each recorder's parsed filename, so
            // it follows the path just set.
            recorder.Split();
        }

        private void Recorder_OnFileEvent(object sender, string e)
        {
            // The recorder prefixes its error events with "Error,", and the whole text is passed
            // on as the message.
            if (e.Contains("Error"))
                RecordingError?.Invoke(sender, e);
        }

        private void Recorder_RecordingDurationChanged(object sender, TimeSpan e)
        {
            RecordingDuration = e;
        }

        private void Recorder_RecordingStateChanged(object sender, RecordingStates e)
        {
            RecordingState = e;
        }
        private void SetVideosDirectory()
        {
            // A single timestamp feeds both the video path and the stills directory, so the two
            // match.
            DateTimeOffset now = timeSourceService.Now();

            string template = gridPathSourceService.GetFullPathTemplate();

            // Time placeholders in the full template are resolved and ".mp4" is appended. The
            // recorder later runs its own per-channel Parse on this result.
            string dir = pathService.PathParsingService.ParseTime(template, now) + ".mp4";

            recorder.SetFilename(dir);

            framegrabber?.SetStillsDirectory(now);

            // FileInfo only parses the path string here, so the directory does not need to exist
            // yet.
            FileInfo info = new FileInfo(recorder.GetFilename());

            DirectorySet?.Invoke(this, info.Directory);

        }

        /// <summary>
        /// Raised on a thread-pool thread, since this System.Timers.Timer has no synchronizing
        /// object. Each tick optionally refreshes the time-stamped path, then splits every channel
        /// that is recording.
        /// </summary>
        private void SplitTimer_Tick(object sender, EventArgs e)
        {
            if (ReevaluateTags)
                SetVideosDirectory();

            recorder.Split();
        }
    }

}
