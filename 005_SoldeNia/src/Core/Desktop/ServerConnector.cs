/*
 * Variant of AutoConnector that follows the communicator's own IsConnectedChanged event. The retry
 * timer stops when the communicator reports that it is connected and restarts when it reports that
 * it is disconnected.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop
{
    public class ServerConnector : AutoConnector
    {
        public ServerConnector() : this(TimeSpan.FromSeconds(5)) { }

        public ServerConnector(TimeSpan tickTime) : base(tickTime) { }

        public override async Task Start(ICommunicator communicator)
        {
            Communicator = communicator;
            // The handler is attached on every Start call, even when the communicator is already
            // connected. In that case the method returns without a connect attempt and without
            // starting the timer.
            communicator.IsConnectedChanged += Communicator_IsConnectedChanged;
            if (communicator.IsConnected)
                return;
            ConnectTimer.Stop();
            await Connect();
            if(!communicator.IsConnected)
                ConnectTimer.Start();
        }

        private void Communicator_IsConnectedChanged(object sender, bool e)
        {
            if (e)
                ConnectTimer.Stop();
            else
                ConnectTimer.Start();
        }
    }
}
