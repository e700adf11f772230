using System.Net;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A named output that broadcasts what it is sent to a UDP port of every machine on the local
    /// network. It sends from a free port of its own.
    /// </summary>
    public class NamedObservableUDPBroadcaster : SubCUDP
    {
        public NamedObservableUDPBroadcaster(string name, int port) : base(0)
        {
            Name = name;
            Address["IP"] = IPAddress.Broadcast.ToString();
            Address["Port"] = port.ToString();
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
