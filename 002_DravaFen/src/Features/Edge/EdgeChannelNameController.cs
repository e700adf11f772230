using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.Edge
{
    public class EdgeChannelNameController
    {
        public EdgeChannelNameController(HubConnection hub, IEnumerable<Func<string>> channelNames)
        {
            // The names are read when asked, so a renamed channel is answered with its new name.
            hub.On<string>("GetStreamChannelNames", async c =>
            {
                await hub.SendAsync("PostStreamAsync", c, channelNames.Select(n => n()).ToArray());
            });
        }
    }
}
