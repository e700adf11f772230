/*
 * Connects a TcpClient to the EthernetAddress in Address. A background task reads the stream line
 * by line and passes each line to OnDataReceived. Sent data is written as UTF-8. Through the
 * non-generic ICommunicator members, Address and ConnectAsync accept only an EthernetAddress.
 * ConnectAsync closes any earlier client and stores the new one under the sync lock before
 * starting ReceiveAsync for it. When its stream ends, ReceiveAsync disconnects only if its client
 * is still the stored one, so a reader for a replaced connection cannot close the newer one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A TCP client connection to the address in <see cref="Address"/>. Received text is raised
    /// line by line; sent text is written as is with Prepend and Append around it.
    /// </summary>
    public class SubCTCPClient : CommunicatorBase, ICommunicator<EthernetAddress>
    {
        private TcpClient client;

        public EthernetAddress Address { get; set; }

        CommunicatorAddress ICommunicator.Address
        {
            get => Address;
            // Setting another address type, or null, through the non-generic interface leaves
            // Address unchanged.
            set => Address = value as EthernetAddress ?? Address;
        }

        public string Status => IsConnected ? $"Connected to {Address}" : "Disconnected";

        /// <summary>
        /// Connects to <see cref="Address"/>; false when there is none or it does not answer.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            // Disconnecting first means at most one client is held at a time.
            await DisconnectAsync();
            var address = Address;
            // Address.Address is null when "IP" does not parse (for example, the empty IP stored
            // for a null IPAddress), so no connection is attempted.
            if (address?.Address == null)
            {
                return false;
            }

            var tcp = new TcpClient();
            try
            {
                // Port is 0 when the "Port" entry is not a number.
                await tcp.ConnectAsync(address.Address, address.Port);
            }
            catch (SocketException)
            {
                tcp.Dispose();
                return false;
            }

            lock (sync)
            {
                client = tcp;
            }

            IsConnected = true;
            // This is not awaited: the read loop runs for the life of the connection while
            // ConnectAsync returns true at once.
            _ = ReceiveAsync(tcp);
            return true;
        }

        public Task<bool> ConnectAsync(EthernetAddress address)
        {
            Address = address;
            return ConnectAsync();
        }

        /// <summary>
        /// Any other address type returns false without touching Address or the current connection.
        /// </summary>
        public Task<bool> ConnectAsync(CommunicatorAddress address) =>
            address is EthernetAddress ethernet ? ConnectAsync(ethernet) : Task.FromResult(false);

        public Task DisconnectAsync()
        {
            lock (sync)
            {
                client?.Dispose();
                client = null;
            }

            IsConnected = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is sent while disconnected; a connection that fails while sending is closed.
        /// </summary>
        public override async Task SendAsync(CommunicationData data)
        {
            // The client is read once into a local, so the check and the write use the same
            // object.
            var tcp = client;
            if (tcp == null || data == null)
            {
                return;
            }

            // Prepend "$", data "A" and Append "\r\n" are encoded as the bytes of "$A\r\n".
            var bytes = Encoding.UTF8.GetBytes(Prepend + data.Data + Append);
            IsSending = true;
            try
            {
                await tcp.GetStream().WriteAsync(bytes);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                await DisconnectAsync();
            }
            finally
            {
                IsSending = false;
            }
        }

        public override string ToString() => $"TCP {Address}";

        private async Task ReceiveAsync(TcpClient tcp)
        {
            try
            {
                using var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
                string line;
                // ReadLineAsync returns null at the end of the stream, when the remote end closes;
                // a disposed client ends the loop through one of the caught exceptions.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    OnDataReceived(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }

            // The other end closed the connection.
            if (client == tcp)
            {
                // Only the reader of the current client disconnects; a reader whose client has
                // been replaced exits without touching the newer connection.
                await DisconnectAsync();
            }
        }
    }
}
