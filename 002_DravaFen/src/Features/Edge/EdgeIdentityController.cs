using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Edge
{
    public class EdgeIdentityController
    {
        public EdgeIdentityController(HubConnection hub)
        {
            // Answers the hub's identity request with the keys that EdgeSourcesService reads back
            // from GetIdentities.
            hub.On("GetIdentity", async () =>
            {
                var identity = new Dictionary<string, string>()
                {
                    { "ConnectionId", hub.ConnectionId },
                    { "ComputerName", Environment.MachineName }
                };

                await hub.InvokeAsync("RegisterIdentity", identity);
            });
        }
    }
}
