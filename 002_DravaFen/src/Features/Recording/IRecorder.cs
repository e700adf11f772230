namespace DravaFen.Features.Recording
{
    /// <summary>
    /// A recorder whose recording state others follow: the state and its change.
    /// </summary>
    public interface IRecorder
    {
        event EventHandler<bool> IsRecordingChanged;

        bool IsRecording { get; }
    }
}
