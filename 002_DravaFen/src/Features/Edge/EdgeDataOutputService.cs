using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.WPF.Shared.Unsorted;
using System;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// While started, sends the relayed sensor data to the edge server's hub beside the video.
    /// </summary>
    public class EdgeDataOutputService
    {
        private readonly Func<HubConnection> connectionProvider;
        private readonly DataRelayService relay;
        private bool isStarted;

        public EdgeDataOutputService(DataRelayService relay, Func<HubConnection> connectionProvider)
        {
            this.relay = relay;
            this.connectionProvider = connectionProvider;
            relay.DataReceived += Relay_DataReceived;
        }

        public void Start() => isStarted = true;

        public void Stop() => isStarted = false;

        private async void Relay_DataReceived(object sender, string e)
        {
            // The connection is asked for each time: the edge hub is built anew on every connect.
            var hub = connectionProvider();
            if (!isStarted || hub?.State != HubConnectionState.Connected)
                return;

            try
            {
                await hub.SendAsync("StreamData", new Tuple<string, string>(sender?.ToString(), e));
            }
            catch (InvalidOperationException) { }
        }
    }
}
