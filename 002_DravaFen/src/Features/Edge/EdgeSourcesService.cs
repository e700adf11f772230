/*
 * Manages the SignalR connection to an edge server and the peers found through it. ConnectAsync
 * builds a connection to /controllerhub, attaches the controllers and a PeerService, and starts
 * it. Only on success does it subscribe to reconnect and close events and call RefreshAsync.
 * RefreshAsync asks the hub for identities, queries each other peer for channels, points channel
 * addresses at the edge server host, and syncs EdgeSources on the dispatcher.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Extensions;
using SoldeNia.Core.Models;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using DravaFen.Features.Channels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class EdgeSourcesService
    {
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Each output is paired with a function giving its encoding type. The pairs are handed to
        /// the channel controllers and stopped on disconnect.
        /// </summary>
        private readonly (EdgeOutputService o, Func<string> encodingType)[] outputs;
        private readonly IEnumerable<EdgeSource> sourceRepo;
        private string edgeServerAddress;
        private HubConnection hubConnection;
        private bool isConnected;
        private PeerService peerService;

        public EdgeSourcesService(
            IEnumerable<EdgeSource> sourceRepo,
            (EdgeOutputService o, Func<string> encodingType)[] outputs,
            IDispatcher dispatcher)
        {
            this.sourceRepo = sourceRepo;
            this.outputs = outputs;
            this.dispatcher = dispatcher;

            // The collection starts filled from sourceRepo, and RefreshAsync later brings it in
            // line with what the hub reports.
            EdgeSources = new ObservableCollection<EdgeSource>(sourceRepo);
        }

        public event EventHandler<IEnumerable<EdgeSource>> EdgeSourcesChanged;
        public event EventHandler<bool> IsConnectedChanged;

        public ObservableCollection<EdgeSource> EdgeSources { get; }

        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                // The event fires only on a real change, so repeated Closed or Reconnecting
                // callbacks raise it once.
                if (isConnected == value) return;
                isConnected = value;
                IsConnectedChanged?.Invoke(this, value);
            }
        }

        public async Task ConnectAsync(string address, bool autoReconnect = true)
        {
            edgeServerAddress = address;
            var builder = new HubConnectionBuilder()
                .WithUrl($"http://{address}/controllerhub");

            // Without autoReconnect no retry policy is set, so a dropped connection goes straight
            // to Closed.
            if (autoReconnect) builder.WithAutomaticReconnect(new ForeverRetryPolicy());

            hubConnection = builder.Build();
            // These objects receive the connection before it starts and are not stored here. Only
            // PeerService is kept, for RefreshAsync.
            new EdgeIdentityController(hubConnection);
            new EdgeChannelController(hubConnection, outputs);
            peerService = new PeerService(hubConnection);
            new EdgeChannelNameController(hubConnection, outputs.Select(o => o.encodingType));

            // A failed start is written to the console and not rethrown; the state check below
            // reports it instead.
            try
            {
                await hubConnection.StartAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            IsConnected = hubConnection.State == HubConnectionState.Connected;
            if (!IsConnected) return;

            // Handlers are attached only after a successful start, so a failed attempt leaves none
            // behind.
            hubConnection.Reconnected += HubConnection_Reconnected;
            hubConnection.Reconnecting += HubConnection_Reconnecting;
            hubConnection.Closed += HubConnection_Closed;

            await RefreshAsync();
        }

        public async Task DisconnectAsync()
        {
            await hubConnection.StopAsync();

            await outputs.ParallelForEachAsync(o => o.o.StopAsync(), 6);
        }

        public HubConnection GetHubConnection()
        {
            return hubConnection;
        }

        public async Task RefreshAsync()
        {
            // Entries lacking either key are dropped, and this client's own ConnectionId is
            // excluded so it does not list itself.
            var identities = (await hubConnection.InvokeAsync<IEnumerable<Dictionary<string, string>>>("GetIdentities"))
                .Where(i => i.ContainsKey("ConnectionId") && i.ContainsKey("ComputerName") &&
                            i["ConnectionId"] != hubConnection.ConnectionId).Select(i =>
                    new EdgeIdentity(i["ConnectionId"], i["ComputerName"]));

            var sources = new List<EdgeSource>();

            foreach (var identity in identities)
            {
                var channels = await peerService.GetAsync<IEnumerable<EdgeChannel>>(identity.ConnectionId, "Channels", 5000);
                // Peers that return no channels are left out of the new list.
                if (channels != null)
                {
                    var edgeChannels = new List<EdgeChannel>();
                    foreach (var channel in channels)
                    {
                        // Every channel's address is rewritten to the edge server's IP (or host name),
                        // with any ":port" suffix stripped.
                        var host = edgeServerAddress;
                        if (!IPAddress.TryParse(edgeServerAddress, out var address))
                        {
                            var colon = edgeServerAddress.IndexOf(':');
                            if (colon >= 0) host = edgeServerAddress.Substring(0, colon);
                            IPAddress.TryParse(host, out address);
                        }

                        var edgeChannel = channel with { Address = address?.ToString() ?? host };
                        edgeChannels.Add(edgeChannel);
                    }

                    sources.Add(new EdgeSource { Identity = identity, Channels = edgeChannels });
                }
            }

            // This runs on the dispatcher because EdgeSources is bound through
            // EdgeServerVM.Sources.
            dispatcher.Invoke(() => { EdgeSources.MakeEqualTo(sources); });
        }

        private Task HubConnection_Closed(Exception arg)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        private Task HubConnection_Reconnected(string arg)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        private Task HubConnection_Reconnecting(Exception arg)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }
    }
}
