using SoldeNia.Core.Features.Client;
using DravaFen.Features.Channels;
using DravaFen.Features.Output;
using DravaFen.Services;
using DravaFen.ViewModels;

namespace DravaFen.Features.Clients
{
    /// <summary>
    /// This station's channels as peers and profiles see and set them: channel i is the name of
    /// channel i and the stream output of channel i.
    /// </summary>
    public class ChannelService
    {
        private readonly ChannelNameVM[] channelNameVMs;
        private readonly int numberOfChannels;
        private readonly TimedSettingsService settingsService;
        private readonly SoldeNiaMultiStreamingVM[] streams;

        /// <summary>
        /// The stream outputs are the ones registered as stream configurations, in channel order.
        /// </summary>
        public ChannelService(int numberOfChannels, ChannelNameVM[] channelNameVMs, IStreamConfiguration[] streams, TimedSettingsService settingsService)
        {
            this.numberOfChannels = numberOfChannels;
            this.channelNameVMs = channelNameVMs;
            this.streams = streams.Cast<SoldeNiaMultiStreamingVM>().ToArray();
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Applies the channel's name, presentation, server, transport, resolution and latency to
        /// channel <paramref name="index"/>, then (re)starts its stream when asked. Persisted
        /// settings are written to the settings file at once. Throws when the channel names a
        /// presentation, server or transport this station does not have, or when the stream does
        /// not start.
        /// </summary>
        public async Task ExecuteChannelAsync(int index, Channel channel, bool startStreaming = true, bool persisted = false)
        {
            var stream = streams[index];

            var presentation = stream.Presentations.FirstOrDefault(p => p.Id == channel.PresentationId)
                ?? throw new KeyNotFoundException($"Presentation {channel.PresentationId} is not available to channel {index + 1}.");
            var server = stream.Servers.FirstOrDefault(s => s.Name == channel.Output.Server?.Name)
                ?? throw new KeyNotFoundException($"Server {channel.Output.Server?.Name} is not available to channel {index + 1}.");
            if (!stream.Streamers.Any(s => s.TransmissionType == channel.Output.TransmissionType))
                throw new KeyNotFoundException($"Transmission type {channel.Output.TransmissionType} is not available to channel {index + 1}.");

            if (!string.IsNullOrEmpty(channel.Name))
                channelNameVMs[index].ChannelName = channel.Name;

            // A running stream keeps its old settings until it is started again.
            if (startStreaming)
                await stream.StopAsync();

            stream.Presentation = presentation;
            stream.SelectedServer = server;
            stream.SetTransmissionType(channel.Output.TransmissionType);
            stream.Resolution = channel.Output.Resolution;
            stream.SelectedStreamer.Latency = channel.Output.Latency;

            if (persisted)
                settingsService.Save();

            if (!startStreaming)
                return;

            await stream.StartAsync();

            if (stream.IsStreaming != true)
                throw new InvalidOperationException($"Channel {index + 1} did not start streaming.");
        }

        public Channel GetChannel(int index)
        {
            var stream = streams[index];

            return new Channel
            {
                Index = index,
                Name = channelNameVMs[index].ChannelName,
                PresentationId = stream.PresentationId,
                Output = new ChannelOutput
                {
                    IsStreaming = stream.IsStreaming,
                    Latency = stream.SelectedStreamer?.Latency ?? 0,
                    Resolution = stream.Resolution,
                    Server = stream.SelectedServer,
                    SourceResolution = stream.SourceResolution,
                    StreamKey = stream.GetStreamKey(),
                    TransmissionType = stream.SelectedStreamerType ?? default
                }
            };
        }

        public IEnumerable<Channel> GetChannels()
        {
            return Enumerable.Range(0, numberOfChannels).Select(GetChannel).ToList();
        }

        public Task StopAsync(int index)
        {
            return streams[index].StopAsync();
        }

        public async Task StopAllAsync()
        {
            for (int i = 0; i < numberOfChannels; i++)
                await StopAsync(i);
        }
    }
}
