using System.Net;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A network address: "IP" and "Port", with an optional "Name" for the user.
    /// </summary>
    public class EthernetAddress : CommunicatorAddress
    {
        public EthernetAddress(IPAddress address, int port, string name)
        {
            this["IP"] = address?.ToString() ?? string.Empty;
            this["Port"] = port.ToString();
            this["Name"] = name ?? string.Empty;
        }

        /// <summary>
        /// The "IP" part, or null when it is not an address.
        /// </summary>
        public IPAddress Address => IPAddress.TryParse(this["IP"], out var ip) ? ip : null;

        public int Port => int.TryParse(this["Port"], out var port) ? port : 0;
    }
}
