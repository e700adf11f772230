using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Standard.Enum;
using System;
using System.Linq;

namespace DravaFen.Features.Edge
{
    public class EdgeChannelController
    {
        public EdgeChannelController(HubConnection hub, (EdgeOutputService o, Func<string> encodingType)[] outputs)
        {
            // Answers a peer's "Channels" request (PeerService.GetAsync) with one channel per edge
            // output, numbered from 1, named by its channel name.
            hub.On<string>("GetStreamChannels", async c =>
            {
                var channels = outputs.Select((output, i) => GetChannel(output.o, i + 1, output.encodingType())).ToArray();
                await hub.SendAsync("PostStreamAsync", c, channels);
            });
        }

        private static EdgeChannel GetChannel(EdgeOutputService output, int index, string name)
        {
            // An output that never started is offered as WebRTC, the default streamer.
            var isSrt = output.SelectedStreamer?.TransmissionType == TransmissionTypes.Direct;
            return new EdgeChannel
            {
                Index = index,
                Name = name,
                Type = isSrt ? "SRT" : "WebRTC",
                Address = output.IP,
                Port = isSrt ? output.SRTPort : output.WebRTCPort,
                Room = output.Room,
                Key = output.Key,
                IsStreaming = output.IsStreaming == true,
                InputReslution = output.SelectedInput?.GetResolution() ?? default
            };
        }
    }
}
