using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.ViewModels;

namespace DravaFen.Features.CloudDVR
{
    /// <summary>
    /// Lets the cloud start and stop the stream that its DVR records (the first stream output)
    /// through the client hub.
    /// </summary>
    public class CloudDVRService
    {
        public CloudDVRService(SoldeNiaMultiStreamingVM stream, HubConnection hub)
        {
            _ = hub.On("StartCloudDVR", async () => await stream.StartAsync());
            _ = hub.On("StopCloudDVR", async () => await stream.StopAsync());
        }
    }
}
