namespace SoldeNia.WPF.Features.Recording
{
    /// <summary>
    /// A recorder whose recording can be followed.
    /// </summary>
    public interface IRecorder
    {
        event EventHandler<bool> IsRecordingChanged;

        bool IsRecording { get; }
    }
}
