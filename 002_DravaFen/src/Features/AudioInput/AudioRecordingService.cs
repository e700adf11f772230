/*
 * Records the live external audio to a separate MP3 next to each video recording, driven by three
 * recorder events. Start creates an `MWriterClass` attached to the live input. Each file split
 * retargets that writer to a name matching the new video part. Stop closes and releases the
 * writer. The split counter and the writer are the state shared between these handlers.
 */
using GalaSoft.MvvmLight;
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Recording;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Shared.Medialooks;

namespace DravaFen.Features.AudioInput
{
    /// <summary>
    /// Manages concurrent audio file capture synced to recording output
    /// workflows, supporting split sub-file tracking.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class AudioRecordingService : ObservableObject, ISetting, IId
    {
        private readonly MLiveClass audioInput;
        private readonly SoldeNiaRecorder recordingVM;
        private readonly ITimeSourceService timeSource;
        /// <summary>
        /// Non-null only from an enabled start that found an external device until the next stop.
        /// </summary>
        private MWriterClass? audioWriter;
        private bool isEnabled;
        /// <summary>
        /// Reset on every recording start and incremented on every split, even when no writer
        /// exists.
        /// </summary>
        private int splitNumber;

        [JsonConstructor]
        public AudioRecordingService(int id)
        {
            Id = id;
        }

        /// <summary>
        /// The id-only constructor leaves the collaborators null and subscribes to nothing.
        /// </summary>
        public AudioRecordingService(MLiveClass audioInput, SoldeNiaRecorder recordingVM, ITimeSourceService timeSource,  int id) : this(id)
        {
            this.audioInput = audioInput;
            this.recordingVM = recordingVM;
            this.timeSource = timeSource;

            recordingVM.RecordingStarted += RecordingVM_RecordingStarted;
            recordingVM.FileSplit += RecordingVM_FileSplit;
            recordingVM.RecordingStopped += RecordingVM_RecordingStopped;
        }

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsEnabled
        {
            get => isEnabled;
            set => Set(ref isEnabled, value);
        }

        public Task ApplySettingsAsync(object clone)
        {
            var model = (AudioRecordingService)clone;
            IsEnabled = model.IsEnabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the audio name from the new video path. For example, with splitNumber becoming 2,
        /// "rec_0001.mp4" becomes "rec_0002.mp4" and then "rec_0002_audio.mp3". Without a
        /// four-digit suffix, only the extension part changes.
        /// </summary>
        private void RecordingVM_FileSplit(object? sender, String e)
        {
            var path = e;
            var match = Regex.Match(e, @"(_\d{4})\.mp4");

            splitNumber++;

            if (match.Success)
            {
                path = path.Replace(match.Groups[1].Value, $"_{splitNumber:D4}");
            }

            var audioPath = path.Replace(".mp4", "_audio.mp3");

            // Only invalid-cast and COM failures are caught. They are written to the event log
            // with id 1 instead of ending the handler.
            try
            {
                audioWriter?.WriterNameSet(audioPath, " format='mp3' video::codec='null' audio::codec='libmp3lame'");
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is COMException)
            {
                string message = $"Audio recording failed to split.\n{audioPath}\n{ex}";

                EventLogService.WriteEntry(
                    GetType().Name,
                    message,
                    EventLogEntryType.Error,
                    1);
            }
        }

        private void RecordingVM_RecordingStarted(object? sender, EventArgs e)
        {
            // Reset before the enabled check, so a later enabled session still counts from zero.
            splitNumber = 0;

            if (!(IsEnabled))
                return;

            audioInput.DeviceGet("ext_audio", out var name, out _, out _);

            // Skips recording when no device name is returned or when the device is "<no external
            // audio>" in any case.
            if (name?.Equals("<no external audio>", StringComparison.InvariantCultureIgnoreCase) ?? true)
                    return;

            var path = recordingVM.Path;
            var audioPath = path.Replace(".mp4", "_audio.mp3");
            // An existing file is not overwritten. A timestamp in yyyy-MM-dd HHmmss.fff form is
            // added after "_audio".
            if (System.IO.File.Exists(audioPath))
            {
                audioPath = audioPath.Replace(
                    "_audio.mp3",
                    $"_audio_{this.timeSource.Now():yyyy-MM-dd HHmmss.fff}.mp3");
            }
            
            // MP3 output through libmp3lame with a null video codec. `ObjectStart` binds the
            // writer to the live input.
            audioWriter = new MWriterClass();
            audioWriter.WriterNameSet(audioPath, " format='mp3' video::codec='null' audio::codec='libmp3lame'");
            audioWriter.ObjectStart(audioInput);
        }

        /// <summary>
        /// Clearing the field after release means a later split does nothing and the next start
        /// creates a fresh writer.
        /// </summary>
        private void RecordingVM_RecordingStopped(object? sender, EventArgs e)
        {
            if (audioWriter == null)
                return;

            audioWriter.ObjectClose();
            MedialooksFrameConverter.ReleaseComObj(audioWriter);
            audioWriter = null;
        }
    }
}
