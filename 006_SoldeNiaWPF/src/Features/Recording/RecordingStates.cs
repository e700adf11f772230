namespace SoldeNia.WPF.Features.Recording
{
    /// <summary>
    /// The states a recorder passes through. None, Stopped and NotRecording are one state: not
    /// recording.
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
        Stopped = None,
        NotRecording = None,
    }
}
