using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.WPF.Infrastructure.Communication;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Data
{
    /// <summary>
    /// The data that the data-routing hub sends to this station, as one of the program's data
    /// inputs. It only receives: nothing is sent back to the hub.
    /// </summary>
    public class SignalRReceivingService : ISenderReceiver<CommunicationData>
    {
        public SignalRReceivingService(HubConnection hub)
        {
            hub.On<Packet>("ReceiveData", packet => DataReceived?.Invoke(this, packet.Item2));
        }

        public event EventHandler<string> DataReceived;

        public Task SendAsync(CommunicationData data) => Task.CompletedTask;
    }
}
