namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A piece of text sent to or received from a communicator.
    /// </summary>
    public class CommunicationData
    {
        public CommunicationData(string data)
        {
            Data = data ?? string.Empty;
        }

        public string Data { get; }

        public static implicit operator CommunicationData(string data) => new(data);

        public static implicit operator string(CommunicationData data) => data?.Data;

        public override string ToString() => Data;
    }
}
