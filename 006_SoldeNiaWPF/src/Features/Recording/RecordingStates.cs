namespace SoldeNia.WPF.Features.Recording
{
    /// <summary>
    /// The states a recorder passes through.
    /// </summary>
    public enum RecordingStates
    {
        None,
        Idle,
        Waiting,
        Changing,
        Recording,
        Paused,
        Stopping,
        Stopped,
        NotRecording,
    }
}
