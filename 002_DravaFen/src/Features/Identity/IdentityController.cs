using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.Services;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Identity
{
    /// <summary>
    /// Answers the hub's identity request with this station's type, version and group, which peers
    /// read back through the identity service.
    /// </summary>
    public class IdentityController
    {
        public IdentityController(HubConnection hub, (string Version, string GroupId) station)
        {
            hub.On("GetIdentity", async () =>
            {
                var identity = new Dictionary<string, string>()
                {
                    { "Type", SKUService.ApplicationTitle },
                    { "Version", station.Version },
                    { "ConnectionId", hub.ConnectionId },
                    { "GroupId", station.GroupId },
                    { "ComputerName", Environment.MachineName }
                };

                await hub.InvokeAsync("RegisterIdentity", identity);
            });
        }
    }
}
