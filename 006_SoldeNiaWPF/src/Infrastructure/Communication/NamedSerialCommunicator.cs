namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A serial port connection the user has named; the name is what lists show and pick it by.
    /// </summary>
    public class NamedSerialCommunicator : SoldeNiaObservableSerial
    {
        public NamedSerialCommunicator(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
