using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Hub;

namespace DravaFen.Features.ClientIO;

/// <summary>
/// Answers a peer's request for this station's inputs and outputs.
/// </summary>
public class ClientIOController
{
    public ClientIOController(ClientIOService clientIOService, HubConnection connection, HubService hubService)
    {
        connection.On<string>("GetClientIO", async c =>
        {
            await hubService.Post(c, "ClientIO", await clientIOService.GetClientIOAsync());
        });
    }
}
