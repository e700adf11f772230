/*
 * Binds a UDP socket to one local port on every interface, raises each received datagram as UTF-8
 * text, and sends UTF-8 text to the IP and Port in Address or, without them, to the sender of the
 * last datagram. ConnectAsync creates the socket under the lock and starts a background receive
 * loop once. DisconnectAsync disposes the socket, which ends that loop. SendAsync and the loop
 * each work on the client they captured, so a disconnect in between makes them stop quietly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A UDP communicator bound to one local port. Received datagrams are raised as text; sent
    /// text goes to the address set in <see cref="Address"/> ("IP" and "Port"), or, when none is
    /// set, back to whoever sent the last datagram.
    /// </summary>
    public class SubCUDP : CommunicatorBase, ICommunicator
    {
        /// <summary>
        /// Null while disconnected; only ConnectAsync and DisconnectAsync replace it, both under
        /// the lock.
        /// </summary>
        private UdpClient client;
        /// <summary>
        /// Written by the receive loop and read by Destination; it stays null until the first
        /// datagram arrives, so until then a send with no configured address is dropped.
        /// </summary>
        private IPEndPoint lastRemote;

        public SubCUDP(int port)
        {
            Port = port;
        }

        public CommunicatorAddress Address { get; set; } = new();

        public int Port { get; }

        public string Status => IsConnected ? $"Listening on {Port}" : "Disconnected";

        public Task<bool> ConnectAsync()
        {
            lock (sync)
            {
                // A second connect while the socket exists keeps the socket and its loop, and only
                // reports true again.
                if (client == null)
                {
                    try
                    {
                        // EnableBroadcast allows sends to a broadcast address such as
                        // 255.255.255.255.
                        client = new UdpClient(new IPEndPoint(IPAddress.Any, Port)) { EnableBroadcast = true };
                    }
                    catch (SocketException)
                    {
                        // The port is taken.
                        return Task.FromResult(false);
                    }

                    // The loop is not awaited; it is given this client so that, after a socket
                    // error, it can tell whether it has been replaced.
                    _ = ReceiveAsync(client);
                }
            }

            IsConnected = true;
            return Task.FromResult(true);
        }

        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            // A null address becomes an empty one, so Destination falls back to lastRemote.
            Address = address ?? new CommunicatorAddress();
            return ConnectAsync();
        }

        public Task DisconnectAsync()
        {
            lock (sync)
            {
                // Disposing makes the pending receive throw ObjectDisposedException, which ends
                // the loop.
                client?.Dispose();
                client = null;
            }

            IsConnected = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the text with Prepend and Append around it. Nothing is sent while disconnected
        /// or when there is nowhere to send to.
        /// </summary>
        public override async Task SendAsync(CommunicationData data)
        {
            // Both are read once, so a disconnect during the send surfaces as an exception caught
            // below rather than a null client.
            var udp = client;
            var remote = Destination();
            if (udp == null || remote == null || data == null)
            {
                return;
            }

            // For example, with Prepend ">" and Append "!", the data "GO" is sent as the bytes of
            // ">GO!".
            var bytes = Encoding.UTF8.GetBytes(Prepend + data.Data + Append);
            IsSending = true;
            // Socket errors and a client disposed mid-send are swallowed, so the caller never sees
            // a failed send.
            try
            {
                await udp.SendAsync(bytes, bytes.Length, remote);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                IsSending = false;
            }
        }

        public override string ToString() => $"UDP {Port}";

        private IPEndPoint Destination()
        {
            if (IPAddress.TryParse(Address?["IP"], out var ip) && int.TryParse(Address["Port"], out var port))
            {
                return new IPEndPoint(ip, port);
            }

            return lastRemote;
        }

        private async Task ReceiveAsync(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An error on the current client keeps listening; an error on a client that
                    // has been replaced ends this loop.
                    if (client != udp)
                    {
                        return;
                    }

                    continue;
                }

                // It is recorded before raising the text, so a handler that replies at once sends
                // to this sender.
                lastRemote = result.RemoteEndPoint;
                OnDataReceived(Encoding.UTF8.GetString(result.Buffer));
            }
        }
    }
}
