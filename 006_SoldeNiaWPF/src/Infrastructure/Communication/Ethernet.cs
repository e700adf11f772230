using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// What this machine's network adapters offer.
    /// </summary>
    public static class Ethernet
    {
        /// <summary>
        /// The IPv4 addresses of the adapters that are up, loopback left out.
        /// </summary>
        public static IEnumerable<IPAddress> GetIPAddresses() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .ToList();

        /// <summary>
        /// The first UDP port from <paramref name="from"/> to <paramref name="to"/> that no
        /// socket of this machine is bound to. Throws when all are taken.
        /// </summary>
        public static Task<int> GetOpenUDPPortAsync(int from, int to) => Task.Run(() =>
        {
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(e => e.Port).ToHashSet();
            for (var port = from; port <= to; port++)
            {
                if (!used.Contains(port))
                {
                    return port;
                }
            }

            throw new SocketException((int)SocketError.AddressAlreadyInUse);
        });
    }
}
