namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A camera found on the network. The detectors fill the text properties from the TXT
    /// record of the camera's service, key by property name, and set where it answers over TCP.
    /// </summary>
    public class CameraInfo
    {
        public string Name { get; set; }

        public string Nickname { get; set; }

        public string Version { get; set; }

        public EthernetAddress TCPAddress { get; set; }
    }
}
