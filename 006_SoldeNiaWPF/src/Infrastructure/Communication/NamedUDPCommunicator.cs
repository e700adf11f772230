namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A UDP communicator the user has named; the name is what lists show and pick it by.
    /// </summary>
    public class NamedUDPCommunicator : SubCUDP
    {
        public NamedUDPCommunicator(string name, int port) : base(port)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
