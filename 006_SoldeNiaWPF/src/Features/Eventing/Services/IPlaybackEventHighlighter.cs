namespace SoldeNia.WPF.Features.Eventing.Services
{
    using SoldeNia.WPF.Features.Eventing.Models;

    /// <summary>
    /// Marks the logged event that belongs to the current playback time.
    /// </summary>
    public interface IPlaybackEventHighlighter
    {
        void UpdatePlaybackActiveEvent(IEnumerable<EventRecord> events, DateTimeOffset? playbackTime);
    }
}
