using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace SoldeNia.Core.Features.Hub
{
    /// <summary>
    /// Answers peers through the client hub: the hub hands each post on to the one connection it
    /// names.
    /// </summary>
    public class HubService
    {
        private readonly HubConnection connection;

        public HubService(HubConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Sends the value under the name to the connection; nothing is sent while the hub is not
        /// connected.
        /// </summary>
        public async Task Post<T>(string connectionId, string name, T value)
        {
            if (connection.State != HubConnectionState.Connected)
            {
                return;
            }

            await connection.SendAsync("Post", connectionId, name, value);
        }
    }
}
