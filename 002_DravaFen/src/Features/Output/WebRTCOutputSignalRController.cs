/*
 * Subscribes to the SignalR hub's "GetEncoders" message with a handler that does no work and sends
 * nothing back.
 */
using MPLATFORMLib;

using Microsoft.AspNetCore.SignalR.Client;

namespace DravaFen.Features.Output
{
    public class WebRTCOutputSignalRController
    {
        public WebRTCOutputSignalRController(HubConnection hub, MWebRTC_PluginClass webrtc)
        {
            _ = hub.On("GetEncoders", () =>
            {
                return;
            });
        }
    }
}
