using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Receives UDP datagrams on one port of this machine and raises each one as text together
    /// with the address it came from. Several receivers can share one listener and pick the
    /// datagrams of their own sender.
    /// </summary>
    public class SubCUDPListener
    {
        private readonly object sync = new();
        private UdpClient client;

        public SubCUDPListener(int port)
        {
            Port = port;
        }

        public event EventHandler<(IPEndPoint remote, string data)> DataReceived;

        public bool IsStarted { get; private set; }

        public int Port { get; }

        /// <summary>
        /// Binds the port and receives until <see cref="Stop"/>; the task ends then. Starting a
        /// started listener does nothing. Throws a SocketException when the port is taken.
        /// </summary>
        public async Task StartAsync()
        {
            UdpClient udp;
            lock (sync)
            {
                if (IsStarted)
                {
                    return;
                }

                udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
                client = udp;
                IsStarted = true;
            }

            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    if (!IsStarted || client != udp)
                    {
                        break;
                    }

                    // A reset from an earlier send (ICMP port unreachable) does not end listening.
                    continue;
                }

                DataReceived?.Invoke(this, (result.RemoteEndPoint, Encoding.UTF8.GetString(result.Buffer)));
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                IsStarted = false;
                client?.Dispose();
                client = null;
            }
        }
    }
}
