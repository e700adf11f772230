namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A named input that receives the UDP broadcasts sent to its port.
    /// </summary>
    public class NamedUDPBroadcastListener : SubCUDP
    {
        public NamedUDPBroadcastListener(string name, int port) : base(port)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
