/*
 * Keeps at most one EventRecord flagged as playback-active: each update clears the previously
 * flagged event, then, if a playback time is given, flags the event whose timestamp lies closest
 * to it within a window running from 2 seconds before to 0.5 seconds after that time. The flagged
 * event is held in a field so the next call can clear it.
 */
namespace SoldeNia.WPF.Features.Eventing.Services
{
    using SoldeNia.WPF.Features.Eventing.Models;

    /// <summary>
    /// Calculates which logged event should be treated as active for playback.
    /// </summary>
    public sealed class PlaybackEventHighlighter : IPlaybackEventHighlighter
    {
        /// <summary>
        /// Events up to this far before the playback time still qualify; the leading limit below
        /// applies to events after it.
        /// </summary>
        private static readonly TimeSpan LaggingTolerance = TimeSpan.FromMilliseconds(2000);
        private static readonly TimeSpan LeadingTolerance = TimeSpan.FromMilliseconds(500);

        private EventRecord? playbackActiveEvent;

        /// <summary>
        /// Updates the event that should receive the playback highlight.
        /// </summary>
        /// <param name="events">The events that can receive the playback highlight.</param>
        /// <param name="playbackTime">The current playback time, or <see langword="null"/> when playback is unavailable.</param>
        public void UpdatePlaybackActiveEvent(
            IEnumerable<EventRecord> events,
            DateTimeOffset? playbackTime)
        {
            ArgumentNullException.ThrowIfNull(events);

            if (this.playbackActiveEvent is not null)
            {
                this.playbackActiveEvent.IsPlaybackActive = false;
                this.playbackActiveEvent = null;
            }

            if (playbackTime is null)
            {
                return;
            }

            EventRecord? playbackActiveEvent = null;
            TimeSpan minimumDistance = TimeSpan.MaxValue;

            foreach (EventRecord @event in events)
            {
                // Positive when the event lies after the playback time. Example: at playback 10.0
                // s, events at 8.5 s (-1.5), 10.4 s (+0.4) and 10.6 s (+0.6) leave only the first
                // two as candidates, and 10.4 s wins as the closer.
                TimeSpan playbackDistance =
                    @event.Timestamp - playbackTime.Value;

                bool eventStartsAtOrAfterPlaybackTimeWithinTolerance =
                    playbackDistance >= TimeSpan.Zero
                    && playbackDistance <= LeadingTolerance;

                bool eventStartedBeforePlaybackTimeWithinTolerance =
                    playbackDistance < TimeSpan.Zero
                    && playbackDistance >= -LaggingTolerance;

                if (!eventStartsAtOrAfterPlaybackTimeWithinTolerance
                    && !eventStartedBeforePlaybackTimeWithinTolerance)
                {
                    continue;
                }

                TimeSpan playbackEventDistance =
                    playbackDistance.Duration();

                // Only strictly smaller distances replace the candidate, so on a tie the earlier
                // event in the sequence keeps the flag.
                if (playbackEventDistance >= minimumDistance)
                {
                    continue;
                }

                minimumDistance = playbackEventDistance;
                playbackActiveEvent = @event;
            }

            if (playbackActiveEvent is null)
            {
                return;
            }

            playbackActiveEvent.IsPlaybackActive = true;
            this.playbackActiveEvent = playbackActiveEvent;
        }
    }
}
