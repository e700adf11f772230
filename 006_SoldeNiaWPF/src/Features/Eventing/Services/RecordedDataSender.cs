/*
 * Acts as a receive-only data source during playback: whenever the recorded playback time changes
 * to a value, it asks the project's data logs for data at that time, passing a one-second span,
 * and raises DataReceived with the result. SendAsync is not supported, and Dispose detaches from
 * the clock.
 */
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    public class RecordedDataSender : ISenderReceiver<CommunicationData>, IDisposable
    {
        private readonly IVideoPlaybackClock playbackClock;
        private readonly IProjectContext projectContext;

        public event EventHandler<string>? DataReceived;

        public RecordedDataSender(IProjectContext projectContext, IVideoPlaybackClock playbackClock)
        {
            this.projectContext = projectContext;
            this.playbackClock = playbackClock;
            playbackClock.CurrentRecordedTimeChanged += this.PlaybackClock_CurrentRecordedTimeChanged;
        }

        public void Dispose()
        {
            this.playbackClock?.CurrentRecordedTimeChanged -= this.PlaybackClock_CurrentRecordedTimeChanged;
        }

        public Task SendAsync(CommunicationData data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The clock does not wait for this async void handler, so several lookups can be in flight
        /// at once and raise DataReceived in the order they finish; a null result raises nothing.
        /// </summary>
        private async void PlaybackClock_CurrentRecordedTimeChanged(object? sender, DateTimeOffset? e)
        {
            if (!e.HasValue)
            {
                return;
            }

            string? data = await this.projectContext.DataLogs.GetDataAtTimeAsync(e.Value, TimeSpan.FromSeconds(1));
            if (data is not null)
            {
                DataReceived?.Invoke(this, data.ToString());
            }
        }
    }
}
