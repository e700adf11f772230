namespace SymeBex.DVR.Interfaces
{
    /// <summary>
    /// Writer statistics as RecordingStatsService reports them: the text summary of each poll and
    /// the writer's buffer use.
    /// </summary>
    public interface IRecordingStats
    {
        event EventHandler<int> BufferChanged;

        event EventHandler BufferExceeded;

        event EventHandler<string> RecordingStatsUpdated;

        int Buffer { get; }
    }
}
