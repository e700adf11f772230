// Stand-in for the Onvif.Core.Client.Common types (ONVIF media data) that the callers name: plain holders.
namespace Onvif.Core.Client.Common
{
    public enum StreamType
    {
        RTPUnicast
    }

    public enum TransportProtocol
    {
        UDP
    }

    public class Transport
    {
        public TransportProtocol Protocol { get; set; }
    }

    public class StreamSetup
    {
        public StreamType Stream { get; set; }

        public Transport Transport { get; set; }
    }

    public class Profile
    {
        public string token { get; set; }
    }

    public class GetProfilesResponse
    {
        public Profile[] Profiles { get; set; }
    }

    public class MediaUri
    {
        public string Uri { get; set; }
    }
}
