/*
 * Turns a shared UDP listener into a receiver for one device. The constructor subscribes to the
 * listener's DataReceived event. The handler passes on only payloads whose sender address matches
 * the configured IP, and Dispose removes that subscription. Sending is not supported: SendAsync
 * does nothing and returns an already completed task.
 */
using System.Text.Json.Serialization;
using SoldeNia.WPF.Infrastructure.Communication;

namespace DravaFen.Features.Rayfin
{
    public class RayfinDataListener : ISenderReceiver<CommunicationData>, IDisposable
    {
        private readonly string ipAddress;
        private readonly SubCUDPListener udpListener;

        /// <summary>
        /// Parameterless constructor for deserialization only; it leaves udpListener null, so
        /// Dispose on such an instance throws.
        /// </summary>
        [JsonConstructor]
        public RayfinDataListener()
        {
        }

        /// <summary>
        /// Subscribes at once, so datagrams start flowing to DataReceived as soon as the
        /// constructor returns; Dispose must be called to detach from the shared listener.
        /// </summary>
        public RayfinDataListener(SubCUDPListener udpListener, string ipAddress)
        {
            this.udpListener = udpListener;
            this.ipAddress = ipAddress;
            udpListener.DataReceived += UdpListener_DataReceived;
        }

        public event EventHandler<string>? DataReceived;

        [JsonIgnore]
        public string IPAddress => ipAddress;

        public void Dispose()
        {
            udpListener.DataReceived -= UdpListener_DataReceived;
        }

        public Task SendAsync(CommunicationData data)
        {
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            // The port in this text is fixed here and is not read from the listener.
            return $"Rayfin {IPAddress} @ 8886";
        }

        private void UdpListener_DataReceived(object? sender, (System.Net.IPEndPoint remote, string data) e)
        {
            if (e.remote.Address.ToString() != IPAddress)
            {
                // Ignore data from other senders
                return;
            }

            DataReceived?.Invoke(this, e.data);
        }
    }
}
