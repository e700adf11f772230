using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Hub
{
    /// <summary>
    /// Starts the client hub connection and keeps IsConnected in step with it as it drops and
    /// reconnects.
    /// </summary>
    public class ClientHubConnectionService : ObservableObject, IConnectionService
    {
        private readonly HubConnection hub;
        private bool isConnected;

        public ClientHubConnectionService(HubConnection hub)
        {
            this.hub = hub;
            hub.Reconnecting += _ => { IsConnected = false; return Task.CompletedTask; };
            hub.Reconnected += _ => { IsConnected = true; return Task.CompletedTask; };
            hub.Closed += _ => { IsConnected = false; return Task.CompletedTask; };
        }

        public event EventHandler<bool> IsConnectedChanged;

        public bool IsConnected
        {
            get => isConnected;
            set
            {
                if (Set(ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// A hub that can't be reached leaves IsConnected false; the automatic reconnect does not
        /// cover a failed first start.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                await hub.StartAsync();
            }
            catch (Exception)
            {
            }

            IsConnected = hub.State == HubConnectionState.Connected;
        }
    }
}
