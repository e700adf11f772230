using DravaFen.ViewModels;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Hub;
using SymeBex.FenreRia.ViewModels;
using System.Linq;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Lets a peer on the client hub list the Rayfin cameras found on this station's network and
    /// connect this station's Rayfin input to one of them.
    /// </summary>
    public class RayfinSignalRConnectionController
    {
        public RayfinSignalRConnectionController(HubConnection connection, HubService hubService, RayfinDetectionService detection, RayfinRTSPInputVM rayfinInput, SoldeNiaMultiStreamingVM streaming)
        {
            connection.On<string>("GetRayfins", async c =>
                await hubService.Post(c, "PostRayfins", detection.Cameras.Select(v => new { v.Camera.CameraName, v.Camera.IPAddress }).ToArray()));

            // The answer says whether the input started and whether the channel is streaming it.
            connection.On<string, string>("ConnectRayfin", async (c, ipAddress) =>
            {
                await rayfinInput.StartAsync(ipAddress);
                await hubService.Post(c, "PostRayfinConnected", new { IsConnected = rayfinInput.IsStarted == true, IsStreaming = streaming.IsStreaming == true });
            });
        }
    }
}
