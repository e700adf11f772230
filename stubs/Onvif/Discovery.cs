// Stand-in for the OnvifDiscovery package (WS-Discovery of ONVIF network cameras): network cameras are
// devices, so no probe is sent; a pass finds the devices put in Discovery.Devices and then waits out its
// timeout (in seconds) like a real pass.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace OnvifDiscovery
{
    public class DiscoveryDevice
    {
        public string Mfr { get; set; }

        public string Model { get; set; }

        public string Address { get; set; }
    }

    public class Discovery
    {
        /// <summary>The devices every pass finds.</summary>
        public static List<DiscoveryDevice> Devices { get; } = new List<DiscoveryDevice>();

        public async IAsyncEnumerable<DiscoveryDevice> DiscoverAsync(int timeout, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            DiscoveryDevice[] found;
            lock (Devices)
                found = Devices.ToArray();
            foreach (var device in found)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return device;
            }
            await Task.Delay(System.TimeSpan.FromSeconds(timeout), cancellationToken);
        }
    }
}
