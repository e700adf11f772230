namespace SoldeNia.WPF.Features.Player
{
    /// <summary>
    /// The recorded time of the video being played back; null while nothing is played.
    /// </summary>
    public interface IVideoPlaybackClock
    {
        event EventHandler<DateTimeOffset?> CurrentRecordedTimeChanged;
    }
}
