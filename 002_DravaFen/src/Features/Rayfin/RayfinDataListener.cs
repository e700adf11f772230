using System.Text.Json.Serialization;
using SoldeNia.WPF.Infrastructure.Communication;

namespace DravaFen.Features.Rayfin
{
    public class RayfinDataListener : ISenderReceiver<CommunicationData>, IDisposable
    {
        private readonly string ipAddress;
        private readonly SubCUDPListener updListener;

        /// <summary>
        /// Parameterless constructor for deserialization only; it leaves updListener null, so
        /// Dispose on such an instance throws.
        /// </summary>
        [JsonConstructor]
        public RayfinDataListener()
        {
        }

        public RayfinDataListener(SubCUDPListener updListener, string ipAddress)
        {
            this.updListener = updListener;
            this.ipAddress = ipAddress;
            updListener.DataReceived += UpdListener_DataReceived;
        }

        public event EventHandler<string>? DataReceived;

        [JsonIgnore]
        public string IPAddress => ipAddress;

        public void Dispose()
        {
            updListener.DataReceived -= UpdListener_DataReceived;
        }

        /// <summary>
        /// The camera is receive-only through this channel, so sending completes at once and does
        /// nothing.
        /// </summary>
        public Task SendAsync(CommunicationData data)
        {
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Rayfin {IPAddress} @ 8886";
        }

        private void UpdListener_DataReceived(object? sender, (System.Net.IPEndPoint remote, string data) e)
        {
            // Several listeners can share one UDP socket; each forwards only packets whose sender
            // address matches its own.
            if (e.remote.Address.ToString() != IPAddress)
            {
                // Ignore data from other senders
                return;
            }

            DataReceived?.Invoke(this, e.data);
        }
    }
}
