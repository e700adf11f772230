using System.Drawing;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// One channel that an edge peer offers, as sent over the hub; a record so the receiver can
    /// rewrite the address with <c>with</c>.
    /// </summary>
    public record EdgeChannel
    {
        public string Address { get; init; }

        public int Index { get; init; }

        public Size InputReslution { get; init; }

        public bool IsStreaming { get; init; }

        public string Key { get; init; }

        public string Name { get; init; }

        public int Port { get; init; }

        public string Room { get; init; }

        /// <summary>
        /// "WebRTC" or "SRT".
        /// </summary>
        public string Type { get; init; }
    }
}
