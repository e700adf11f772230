/*
 * Loops sent data straight back as incoming data: SendAsync raises DataReceived synchronously with
 * the data's string form and returns an already completed task, while ToString yields Sender.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using System;
using System.Threading.Tasks;

namespace DravaFen.Services
{
    public class RelaySender : SoldeNia.WPF.Infrastructure.Communication.ISenderReceiver<CommunicationData>
    {
        public event EventHandler<string> DataReceived;
        public string Sender { get; set; }

        public Task SendAsync(CommunicationData data)
        {
            DataReceived?.Invoke(this, data.ToString());
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return Sender;
        }
    }
}
