/*
 * Reads statistics from an MWriterClass writer once a second while it is running and passes them
 * on as events and properties. The writer's own "start" and "stop" events start and stop a
 * one-second System.Timers timer. On each tick the code checks that the writer is running, reads a
 * fixed set of "stat::" properties into a text report, and then updates the recording duration,
 * the buffer fill and the last video length from those strings. A buffer at or above the writer's
 * "writer.buffers" maximum stops the timer and raises BufferExceeded.
 */
using System;
using System.Text;
using System.Timers;
using MPLATFORMLib;
using SymeBex.DVR.Interfaces;
using SymeBex.Interfaces;
using Timer = System.Timers.Timer;

namespace SymeBex.DVR.Services
{
    /// <summary>
    /// Every event here is raised from Timer_Elapsed, so handlers run on a thread-pool timer thread
    /// and not on the UI thread.
    /// </summary>
    public class RecordingStatsService: IRecordingTimer, IRecordingStats
    {
        public event EventHandler<int> BufferChanged;
        public event EventHandler BufferExceeded;
        public event EventHandler<TimeSpan> RecordingDurationChanged;
        public event EventHandler RecordingError;
        public event EventHandler<string> RecordingStatsUpdated;

        private readonly Timer timer;
        private readonly MWriterClass writer;

        /// <summary>
        /// Backing field for Buffer. It holds the last "stat::buffered" reading, or 0 when that
        /// reading failed to parse.
        /// </summary>
        private int buffer;

        /// <summary>
        /// Polls the writer once a second between its "start" and "stop" events.
        /// </summary>
        public RecordingStatsService(MWriterClass writer)
        {
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
            // AutoReset keeps it ticking every 1000 ms until it is stopped. It is not started
            // here, only by the writer's "start" event.
            timer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds) { AutoReset = true };
            timer.Elapsed += Timer_Elapsed;
            writer.OnEvent += MWriter_OnEventSafe;
        }

        public int Buffer
        {
            get => buffer;
            private set
            {
                // Equal values return early, so BufferChanged fires only when the reading actually
                // moves.
                if (buffer == value)
                {
                    return;
                }

                buffer = value;
                BufferChanged?.Invoke(this, buffer);
            }
        }

        public int DroppedFrames { get; private set; }
        private string previousTime;
        private TimeSpan recordingDuration;

        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                // TimeSpan equality compares ticks, so the same total time read on two ticks in a
                // row raises no event.
                if (recordingDuration.Equals(value))
                {
                    return;
                }

                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, recordingDuration);
            }
        }

        public TimeSpan VideoLength { get; private set; }

        public int GetMaxBuffer()
        {
            // The writer returns the property as text. int.Parse throws if it is not an integer,
            // and inside Timer_Elapsed that would end the tick before BufferExceeded can be
            // raised.
            writer.PropsGet("writer.buffers", out string maxBufferValue);
            return int.Parse(maxBufferValue);
        }

        public void SetMaxBuffer(int maxBuffer)
        {
            // Writes the same property as a decimal string, so GetMaxBuffer reads it back on the
            // next tick.
            writer.PropsSet("writer.buffers", maxBuffer.ToString());
        }

        /// <summary>
        /// Only the event name is looked at; the channel, parameter and event object are ignored.
        /// </summary>
        private void MWriter_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam,
            object pEventObject)
        {
            // start and stop the timer if the writer is started or stopped.
            if (bsEventName == "start")
            {
                timer.Start();
            }
            else if (bsEventName == "stop")
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Returns without reading anything unless the writer reports eMS_Running, so the report
        /// and values stop updating in any other state.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            writer.ObjectStateGet(out var state);
            if (state != eMState.eMS_Running)
            {
                return;
            }

            // The report is one "Label: value" line per statistic, starting with the local time,
            // and the raw strings go into it unparsed.
            StringBuilder statsValue = new StringBuilder();
            string config;

            writer.PropsGet("stat::writer_config", out config);
            statsValue.AppendLine($"Time: {DateTime.Now}");
            statsValue.AppendLine($"Config: {config}");

            string videoTime;
            writer.PropsGet("stat::video_time", out videoTime);
            statsValue.AppendLine($"Video Time: {videoTime}");
            string videoLength;
            writer.PropsGet("stat::last::video_len", out videoLength);
            statsValue.AppendLine($"Last Video Length: {videoLength}");
            string totalVideoTime;
            writer.PropsGet("stat::total::video_time", out totalVideoTime);
            statsValue.AppendLine($"Total Video Time: {totalVideoTime}");
            string totalVideoLength;
            writer.PropsGet("stat::total::video_len", out totalVideoLength);
            statsValue.AppendLine($"Total Video Length: {totalVideoLength}");

            string fps;
            writer.PropsGet("stat::total::fps", out fps);
            statsValue.AppendLine($"FPS: {fps}");

            string avgFPS;
            writer.PropsGet("stat::fps_avg", out avgFPS);
            statsValue.AppendLine($"Average FPS: {avgFPS}");

            string desiredFPS;
            writer.PropsGet("stat::fps_desired", out desiredFPS);
            statsValue.AppendLine($"Desired FPS: {desiredFPS}");

            string totalFrames;
            writer.PropsGet("stat::total::frames", out totalFrames);
            statsValue.AppendLine($"Total Frames: {totalFrames}");

            string vtSync;
            writer.PropsGet("stat::vt_sync", out vtSync);
            statsValue.AppendLine($"VT Sync: {vtSync}");

            string skipped;
            writer.PropsGet("stat::skipped", out skipped);
            statsValue.AppendLine($"Frames Skipped: {skipped}");

            string dups;
            writer.PropsGet("stat::dups", out dups);
            statsValue.AppendLine($"Frames Duplicated: {dups}");

            string buffered;
            writer.PropsGet("stat::buffered", out buffered);
            statsValue.AppendLine($"Buffered: {buffered}");

            string breaks;
            writer.PropsGet("stat::breaks", out breaks);
            statsValue.AppendLine($"Breaks: {breaks}");

            // An exception from a subscriber is swallowed, so the duration and buffer updates
            // below still run.
            try
            {
                RecordingStatsUpdated?.Invoke(this, statsValue.ToString());
            }
            catch (Exception)
            {
                // ignored
            }

            if (previousTime != videoTime)
            {
                previousTime = videoTime;
            }

            // The invariant culture reads "12.5" as 12.5 seconds under any system locale. If
            // parsing fails, RecordingDuration keeps its previous value.
            if (double.TryParse(totalVideoTime, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double recordingTime))
            {
                RecordingDuration = TimeSpan.FromSeconds(recordingTime);
            }

            // A failed parse gives 0, so a missing or non-numeric "stat::buffered" sets Buffer to
            // 0.
            int.TryParse(buffered, out int bufferedValue);
            Buffer = bufferedValue;
            // GetMaxBuffer asks the writer again on every tick. Example: with "writer.buffers" at
            // 100, a buffered reading of 100 stops the timer and raises BufferExceeded, and ticks
            // resume only on the writer's next "start" event.
            if (bufferedValue >= GetMaxBuffer())
            {
                timer.Stop();
                BufferExceeded?.Invoke(this, EventArgs.Empty);
            }

            // Parsed with the invariant culture, like the total time above.
            if (double.TryParse(videoLength, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double currentFileLength))
            {
                VideoLength = TimeSpan.FromSeconds(currentFileLength);
            }
        }
    }
}
