/*
 * Binds the SignalR hub's "Start" and "Stop" messages to the stream output's StartAsync and
 * StopAsync, so remote clients can drive streaming.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace DravaFen.Features.Output
{
    public class StreamOutputController
    {
        public StreamOutputController(HubConnection hub, StreamOutput output)
        {
            _ = hub.On("Start", async () =>
            {
                await output.StartAsync();
            });

            _ = hub.On("Stop", async () =>
            {
                await output.StopAsync();
            });
        }
    }
}
