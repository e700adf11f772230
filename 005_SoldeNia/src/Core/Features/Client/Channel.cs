using System.Drawing;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// One streaming channel of a station as peers and profiles describe it: its index, its name,
    /// the presentation it streams to and its output.
    /// </summary>
    public class Channel
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public int PresentationId { get; set; }

        public ChannelOutput Output { get; set; }
    }

    /// <summary>
    /// Where and how a channel streams. Latency is in seconds, or in milliseconds when above 10.
    /// </summary>
    public class ChannelOutput
    {
        public bool? IsStreaming { get; set; }

        public int Latency { get; set; }

        public Size Resolution { get; set; }

        public ServerId Server { get; set; }

        public Size SourceResolution { get; set; }

        public string StreamKey { get; set; }

        public TransmissionTypes TransmissionType { get; set; }
    }
}
