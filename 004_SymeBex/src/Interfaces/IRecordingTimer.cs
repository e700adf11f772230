namespace SymeBex.Interfaces
{
    /// <summary>
    /// Anything that measures how long the current recording has run.
    /// </summary>
    public interface IRecordingTimer
    {
        event EventHandler<TimeSpan> RecordingDurationChanged;

        TimeSpan RecordingDuration { get; }
    }
}
