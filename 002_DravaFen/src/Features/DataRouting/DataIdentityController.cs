/*
 * Answers the hub's GetIdentity call by invoking RegisterIdentity with a dictionary. The
 * dictionary describes this connection as a data-routing client and holds its connection id,
 * group, presentation id and fixed coordinates.
 */
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.ViewModels;

namespace DravaFen.Features.DataRouting
{
    public class DataIdentityController
    {
        public DataIdentityController(HubConnection hub, Func<string> getPresentationId)
        {
            hub.On("GetIdentity", async () =>
            {
                var presentationId = getPresentationId.Invoke();
                // While no presentation id is available, nothing is sent, so the hub receives no
                // identity for this connection.
                if (string.IsNullOrEmpty(presentationId))
                {
                    return;
                }

                var identity = new Dictionary<string, string>()
                {
                    { "Type", "DataRouting" },
                    { "ConnectionId", hub.ConnectionId },
                    { "GroupId", "soldenia" },
                    { "Presentation", presentationId},
                    { "Latitude", "12.3456"},
                    { "Longitude", "-65.4321"}
                };

                await hub.InvokeAsync("RegisterIdentity", identity);
            });
        }
    }
}
