/*
 * A settings view model that mirrors one recorder's configuration and recording status. The
 * id-only constructor is used for JSON; there the recorder is null, so setters only store values.
 * The full constructor copies the recorder's current values and subscribes to its change events,
 * applying each update through the dispatcher. Setters write a changed value back to the recorder,
 * and Set's equality check stops the write-back from looping. ApplySettingsAsync copies another
 * instance's values in a fixed order, and the start and stop commands are enabled according to
 * RecordingState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Interfaces;

namespace DravaFen.Features.Recording
{
    [Obfuscation(Exclude = true)]
    public class SoldeNiaRecorderVM : ObservableObject, ISetting, IId
    {
        /// <summary>
        /// The split time in minutes until the recorder or saved settings supply another value.
        /// </summary>
        private const int DefaultSplitTime = 15;
        private readonly IDialogService dialogService;
        private readonly SoldeNiaRecorder recorder;
        private readonly RecordingStatsService recordingStatsService;
        private int bitrate = 1, currentBuffer;
        private string encoderValue;
        private double framerate;
        private bool isEmbeddingAudio = true;
        private bool isSmartEncoding = true;
        /// <summary>
        /// Replaced by the stats service's value in the full constructor.
        /// </summary>
        private int maxBuffer = 200;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        private string recordingStats;
        private bool reevaluateTagsOnSplit;
        private Size resolution;
        private bool restartOnFailure;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private int previousSplitTime = DefaultSplitTime;
        private int splitTime = DefaultSplitTime;

        [JsonConstructor]
        public SoldeNiaRecorderVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Throws when recorder or recordingStatsService is null.
        /// </summary>
        [PreferredConstructor]
        public SoldeNiaRecorderVM(int id, SoldeNiaRecorder recorder, IDispatcher dispatcher, IDialogService dialogService,
            RecordingStatsService recordingStatsService)
            : this(id)
        {
            if (recorder == null)
            {
                throw new ArgumentNullException(nameof(recorder), $"{nameof(SoldeNiaRecorder)} must not be null");
            }

            this.recorder = recorder;
            this.dialogService = dialogService;
            this.recordingStatsService = recordingStatsService ??
                                         throw new ArgumentNullException(nameof(recordingStatsService));
            // Assigning the field directly avoids calling SetMaxBuffer with the value just read
            // from the service.
            maxBuffer = recordingStatsService.GetMaxBuffer();

            // These setters push the same values back into the recorder, because a value that
            // differs from the field's default counts as a change.
            Encoder = recorder.Encoder;
            Bitrate = recorder.Bitrate;
            Resolution = recorder.Resolution;
            FrameRate = recorder.FrameRate;
            SplitTimeMinutes = recorder.SplitTimeMinutes;

            // Each handler runs its setter on the dispatcher; the setter writes to the recorder
            // only when the value differs from the stored one.
            recorder.BitrateChanged += (s, e) => { dispatcher.Invoke(() => Bitrate = e); };
            recorder.EncoderChanged += (s, e) => { dispatcher.Invoke(() => Encoder = e); };
            recorder.Error += Recorder_Error;
            recorder.FrameRateChanged += (s, e) => { dispatcher.Invoke(() => FrameRate = e); };
            recorder.IsEmbeddingAudioChanged += (s, e) => { dispatcher.Invoke(() => IsEmbeddingAudio = e); };
            recorder.IsSmartEncodingChanged += (s, e) => { dispatcher.Invoke(() => IsSmartEncoding = e); };
            recorder.RecordingStateChanged += (s, e) => { dispatcher.Invoke(() => RecordingState = e); };
            recorder.ResolutionChanged += (s, e) => { dispatcher.Invoke(() => Resolution = e); };
            recorder.RestartOnFailureChanged += (s, e) => { dispatcher.Invoke(() => RestartOnFailure = e); };
            recorder.RecordingDurationChanged += (s, e) => { dispatcher.Invoke(() => RecordingDuration = e); };
            // This event is forwarded without the dispatcher, on whichever thread the recorder
            // raises it, and keeps the recorder as the sender.
            recorder.FileCompleted += (s, e) => { FileCompleted?.Invoke(s, e); };
            recorder.SplitTimeMinutesChanged += (s, e) => { dispatcher.Invoke(() => SplitTimeMinutes = e); };
            recorder.ReevaluateTagsOnSplitChanged += (s, e) => { dispatcher.Invoke(() => ReevaluateTagsOnSplit = e); };
            recordingStatsService.BufferChanged += (s, e) => { dispatcher.Invoke(() => CurrentBuffer = e); };
            recordingStatsService.RecordingStatsUpdated += (s, e) => { dispatcher.Invoke(() => RecordingStats = e); };
        }

        public event EventHandler<string> FileCompleted;

        public int Bitrate
        {
            get => bitrate;
            set
            {
                // Stop when the value is unchanged, or when the JSON constructor left the recorder
                // null.
                if (!Set(ref bitrate, value)) return;
                if (recorder == null) return;
                recorder.Bitrate = value;
            }
        }

        public int CurrentBuffer
        {
            get => currentBuffer;
            private set => Set(ref currentBuffer, value);
        }

        public string Encoder
        {
            get => encoderValue;
            set
            {
                if (!Set(ref encoderValue, value)) return;
                if (recorder == null) return;
                recorder.Encoder = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<string> Encoders => recorder?.Encoders;

        public double FrameRate
        {
            get => framerate;
            set
            {
                if (!Set(ref framerate, value)) return;
                if (recorder == null) return;
                recorder.FrameRate = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<double> FrameRates => recorder?.FrameRates;

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public IEnumerable<IPreviewInput> Inputs => recorder?.Inputs;

        public bool IsEmbeddingAudio
        {
            get => isEmbeddingAudio;
            set
            {
                if (!Set(nameof(IsEmbeddingAudio), ref isEmbeddingAudio, value)) return;
                if (recorder == null) return;
                recorder.IsEmbeddingAudio = value;
            }
        }

        /// <summary>
        /// Not stored; the RecordingState setter raises its change notification.
        /// </summary>
        public bool IsRecording => recorder?.IsRecording ?? false;

        public bool IsSmartEncoding
        {
            get => isSmartEncoding;
            set
            {
                if (!Set(ref isSmartEncoding, value)) return;
                if (recorder == null) return;
                recorder.IsSmartEncoding = value;
            }
        }

        public int MaxBuffer
        {
            get => maxBuffer;
            set
            {
                if (!Set(ref maxBuffer, value)) return;
                // This value goes to the stats service, not to the recorder.
                recordingStatsService?.SetMaxBuffer(value);
            }
        }

        public string Path => recorder?.Path;

        public string ProjectPath => recorder?.ProjectPath;

        [JsonIgnore]
        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set => Set(nameof(RecordingDuration), ref recordingDuration, value);
        }

        [JsonIgnore]
        public RecordingStates RecordingState
        {
            get => recordingState;
            private set
            {
                // A state change refreshes both commands' enabled state and the derived
                // IsRecording value.
                if (Set(nameof(RecordingState), ref recordingState, value))
                {
                    StartCmd.RaiseCanExecuteChanged();
                    StopCmd.RaiseCanExecuteChanged();
                    RaisePropertyChanged("IsRecording");
                }
            }
        }

        public string RecordingStats
        {
            get => recordingStats;
            private set => Set(ref recordingStats, value);
        }

        public bool ReevaluateTagsOnSplit
        {
            get => reevaluateTagsOnSplit;
            set
            {
                if (!Set(nameof(ReevaluateTagsOnSplit), ref reevaluateTagsOnSplit, value)) return;
                if (recorder == null) return;
                recorder.ReevaluateTagsOnSplit = value;
            }
        }

        public Size Resolution
        {
            get => resolution;
            set
            {
                if (!Set(ref resolution, value)) return;
                if (recorder == null) return;
                recorder.Resolution = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<Size> Resolutions => recorder?.Resolutions;

        public bool RestartOnFailure
        {
            get => restartOnFailure;
            set
            {
                if (!Set(nameof(RestartOnFailure), ref restartOnFailure, value)) return;
                if (recorder == null) return;
                recorder.RestartOnFailure = value;
            }
        }

        public int SplitTimeMinutes
        {
            get => splitTime;
            set
            {
                if (!Set(nameof(SplitTimeMinutes), ref splitTime, value)) return;
                if (recorder == null) return;
                recorder.SplitTimeMinutes = value;
            }
        }

        /// <summary>
        /// Starting is allowed only in NotRecording; stopping is allowed in Recording or Stopping.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ??
                                        (startCmd = new RelayCommand(async () => await recorder.StartAsync().
                                                ConfigureAwait(false),
                                            () => RecordingState == RecordingStates.NotRecording));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await recorder.StopAsync().ConfigureAwait(false),
                                                       () => RecordingState == RecordingStates.Recording ||
                                                             RecordingState == RecordingStates.Stopping));

        /// <summary>
        /// Expects a SoldeNiaRecorderVM; any other type throws an invalid cast. Smart encoding is
        /// applied before the encoder, and the encoder before bitrate, resolution and frame rate.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var clonedSettings = (SoldeNiaRecorderVM)clone;
            IsSmartEncoding = clonedSettings.IsSmartEncoding;
            Encoder = clonedSettings.Encoder;
            // An empty encoder falls back to the last entry of the recorder's encoder list.
            if (string.IsNullOrEmpty(Encoder))
            {
                Encoder = Encoders.Last();
            }

            Bitrate = clonedSettings.Bitrate;
            Resolution = clonedSettings.Resolution;
            FrameRate = clonedSettings.FrameRate;
            SplitTimeMinutes = clonedSettings.SplitTimeMinutes;
            ReevaluateTagsOnSplit = clonedSettings.ReevaluateTagsOnSplit;
            IsEmbeddingAudio = clonedSettings.IsEmbeddingAudio;
            RestartOnFailure = clonedSettings.RestartOnFailure;
            MaxBuffer = clonedSettings.MaxBuffer;

            // All work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        public bool HasThisRecorder(SoldeNiaRecorder rec)
        {
            // Compares with ==, so it matches the exact recorder this view model was built with.
            return recorder == rec;
        }

        private void Recorder_Error(object sender, string e)
        {
            // Shows the recorder's error text in a dialog titled "DVR Overlay".
            dialogService.Show(e, "DVR Overlay");
        }
    }
}
