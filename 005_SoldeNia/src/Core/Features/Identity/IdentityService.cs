using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace SoldeNia.Core.Features.Identity
{
    /// <summary>
    /// Asks the client hub for the identities that stations of a group have registered there
    /// (each a set of named values such as "ConnectionId", "ComputerName", "Type" and "Version").
    /// </summary>
    public class IdentityService
    {
        private readonly HubConnection connection;

        public IdentityService(HubConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Empty while the hub is not connected.
        /// </summary>
        public async Task<IEnumerable<Dictionary<string, string>>> GetIdentitiesByGroupId(string groupId)
        {
            if (connection.State != HubConnectionState.Connected)
            {
                return Enumerable.Empty<Dictionary<string, string>>();
            }

            return await connection.InvokeAsync<IEnumerable<Dictionary<string, string>>>("GetIdentitiesByGroupId", groupId)
                ?? Enumerable.Empty<Dictionary<string, string>>();
        }
    }
}
