namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A TCP connection the user has named; the name is what lists show and pick it by.
    /// </summary>
    public class NamedTCPCommunicator : SubCTCPClient
    {
        public NamedTCPCommunicator(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
