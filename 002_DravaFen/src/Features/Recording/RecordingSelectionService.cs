/*
 * Sends start and stop recording commands to one of two recorders, the topside recorder or the
 * Rayfin internal recorder, chosen by UseRayfin. Both recorders feed their state and duration
 * events into the same properties through the dispatcher, so the recorder that reported last sets
 * the value. Each state change re-evaluates the commands: Start is allowed only in state None, and
 * Stop only while Recording or Paused. Switching UseRayfin starts or stops the Rayfin recorder's
 * recording-status timer.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using RecordingStates = SoldeNia.WPF.Features.Recording.RecordingStates;
using SoldeNia.WPF.Shared.Dialogs;
using System.IO;
using SoldeNia.WPF.Shared.Dispatch;
using DravaFen.Features.Rayfin;

namespace DravaFen.Features.Recording;

public class RecordingSelectionService : ObservableObject
{
    private readonly IDialogService dialogService;
    private readonly IDispatcher dispatcher;
    /// <summary>
    /// Called on each topside start, so the directory is resolved when recording begins rather than
    /// when the service is built.
    /// </summary>
    private readonly Func<DirectoryInfo> recordingDirectory;
    private readonly SoldeNiaRecorder topsideRecorder;
    private TimeSpan recordingDuration;
    private RecordingStates recordingState;
    private RelayCommand startCmd;
    private RelayCommand stopCmd;
    private bool useRayfin;
    public RecordingSelectionService(
        SoldeNiaRecorder topsideRecorder,
        RayfinInternalRecorder rayfinInternalRecorder,
        IDispatcher dispatcher,
        IDialogService dialogService,
        Func<DirectoryInfo> recordingDirectory)
	{
		this.topsideRecorder = topsideRecorder;
		this.dispatcher = dispatcher;
		this.dialogService = dialogService;
		this.recordingDirectory = recordingDirectory;
		this.RayfinInternalRecorder = rayfinInternalRecorder;
        // Dispatcher.Invoke runs the setters on the dispatcher's thread, so property notifications
        // and command re-evaluation happen there and not on the recorder's event thread.
        this.topsideRecorder.RecordingStateChanged += (s, e) => this.dispatcher.Invoke(() => this.RecordingState = e);
        rayfinInternalRecorder.RecordingStateChanged += (s, e) => this.dispatcher.Invoke(() => this.RecordingState = e);
        this.topsideRecorder.RecordingDurationChanged += (s, e) => this.dispatcher.Invoke(() => this.RecordingDuration = e);
        rayfinInternalRecorder.RecordingDurationChanged += (s, e) => this.dispatcher.Invoke(() => this.RecordingDuration = e);
    }

    public event EventHandler<RecordingStates> RecordingStateChanged;
    public RayfinInternalRecorder RayfinInternalRecorder { get; }
    /// <summary>
    /// Unlike RecordingState, this setter raises only the property-change notification and no event
    /// of its own.
    /// </summary>
    public TimeSpan RecordingDuration { get => this.recordingDuration; private set => this.Set(ref this.recordingDuration, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public RecordingStates RecordingState
    {
        get => this.recordingState;
        private set
        {
            // Set returns false for an unchanged value, so commands and listeners are told only
            // about real transitions.
            if (this.Set(ref this.recordingState, value))
            {
                this.StartCmd.RaiseCanExecuteChanged();
                this.StopCmd.RaiseCanExecuteChanged();
                this.RecordingStateChanged?.Invoke(this, value);
            }
        }
    }
    [System.Text.Json.Serialization.JsonIgnore]
    public RelayCommand StartCmd =>
		this.startCmd ??= new RelayCommand(
            async () =>
            {
                // UseRayfin is read when the command runs, so Start and Stop each act on the
                // recorder selected at that moment, not on the one that began the recording.
                if (!this.UseRayfin)
                {
                    this.topsideRecorder.Directory = this.recordingDirectory();

                    await this.topsideRecorder.StartAsync().ConfigureAwait(false);
                }
                else
                {
                    var response = await this.RayfinInternalRecorder.StartAsync().ConfigureAwait(false);
                    // The Rayfin reply may arrive wrapped in double quotes, so they are stripped
                    // before it is compared with the two known refusal messages. Any other reply
                    // is treated as success and shows no dialog.
                    response = response.Trim('"');
                    if (response == "Storage is full. Cannot record any more videos" || response == "Cannot start recording while RDI is in progress")
                    {
                        await Console.Out.WriteLineAsync(response);
                        this.dialogService.Show(response);
                    }
                }
            }, () => this.RecordingState == RecordingStates.None);
    [System.Text.Json.Serialization.JsonIgnore]
    public RelayCommand StopCmd =>
		this.stopCmd ??= new RelayCommand(
            async () =>
            {
                if (!this.UseRayfin)
                {
                    await this.topsideRecorder.StopAsync().ConfigureAwait(false);
                }
                else
                    await this.RayfinInternalRecorder.StopAsync().ConfigureAwait(false);

                // Resets the displayed duration once the chosen recorder's stop call has returned.
                this.RecordingDuration = TimeSpan.Zero;
            }, () => this.RecordingState == RecordingStates.Recording || this.RecordingState == RecordingStates.Paused);

    public bool UseRayfin
    {
        get => this.useRayfin;
        set
        {
            // Ignoring repeated values keeps the Rayfin status timer from being started twice or
            // stopped when already stopped. No property-change notification is raised for this
            // property.
            if (this.useRayfin == value) return;

            this.useRayfin = value;

            if (this.useRayfin)
            {
                this.RayfinInternalRecorder.StartIsRecordingTimer();
            }
            else
            {
                this.RayfinInternalRecorder.StopIsRecordingTimer();
            }
        }
    }
}
