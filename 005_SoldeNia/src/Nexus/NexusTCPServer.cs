using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.Nexus
{
    /// <summary>
    /// The channel's TCP server that a Nexus survey program connects to (port 4500 + channel).
    /// Requests are text lines; each line is handed to RequestHandler and its answer is written
    /// back to the same client as one line. Any number of clients may be connected.
    /// </summary>
    public class NexusTCPServer : IDisposable
    {
        private readonly IPAddress address;
        private readonly ConcurrentDictionary<TcpClient, byte> clients = new ConcurrentDictionary<TcpClient, byte>();
        private readonly int port;
        private CancellationTokenSource? cts;
        private TcpListener? listener;

        public NexusTCPServer(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public event EventHandler<string>? RequestReceived;

        public int ConnectedClients => clients.Count;

        public bool IsRunning => listener != null;

        /// <summary>
        /// The port listened on; when 0 was asked for, the one the system gave.
        /// </summary>
        public int Port => listener != null ? ((IPEndPoint)listener.LocalEndpoint).Port : port;

        /// <summary>
        /// Answers a request line. Without a handler every request is answered "ERROR".
        /// </summary>
        public Func<string, Task<string>>? RequestHandler { get; set; }

        public void Dispose() => Stop();

        public void Start()
        {
            if (listener != null)
            {
                return;
            }

            cts = new CancellationTokenSource();
            listener = new TcpListener(address, port);
            listener.Start();
            _ = AcceptLoopAsync(listener, cts.Token);
        }

        public void Stop()
        {
            cts?.Cancel();
            listener?.Stop();
            listener = null;
            foreach (var client in clients.Keys)
            {
                client.Close();
            }

            clients.Clear();
        }

        private async Task AcceptLoopAsync(TcpListener tcpListener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await tcpListener.AcceptTcpClientAsync(token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }

                clients[client] = 0;
                _ = ServeClientAsync(client, token);
            }
        }

        private async Task ServeClientAsync(TcpClient client, CancellationToken token)
        {
            try
            {
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                while (!token.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(token);
                    if (line == null)
                    {
                        break;
                    }

                    RequestReceived?.Invoke(this, line);
                    var handler = RequestHandler;
                    string response = handler != null ? await handler(line) : "ERROR";
                    await writer.WriteLineAsync(response);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is SocketException)
            {
                // The client went away or the server stopped.
            }
            finally
            {
                clients.TryRemove(client, out _);
                client.Close();
            }
        }
    }
}
