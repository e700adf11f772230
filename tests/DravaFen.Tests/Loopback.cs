using System.Net;
using System.Net.Sockets;

namespace DravaFen.Tests;

/// <summary>
/// The tests' servers listen on 127.0.0.1 only, each on a port that is free when it starts.
/// </summary>
internal static class Loopback
{
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
