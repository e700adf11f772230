using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A data source as the settings keep it: the communicator's type, its name and where it
    /// connects ("Port" for UDP, "IP" and "Port" for TCP, "PortDescription" and "BaudRate" for
    /// serial).
    /// </summary>
    public class DataInputSetting
    {
        public string Type { get; set; }

        public string Name { get; set; }

        public CommunicatorAddress Address { get; set; } = new();

        [JsonIgnore]
        public ICommunicator Communicator { get; set; }
    }
}
