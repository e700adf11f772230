using System;

namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// A recorded video file: where it is, on which channel, when it started and how long it runs.
    /// The files of one recording session share its SessionId.
    /// </summary>
    public class VideoInfo
    {
        public int ChannelNumber { get; set; }

        public DateTimeOffset Created { get; set; }

        public TimeSpan Duration { get; set; }

        public string Path { get; set; }

        public Guid SessionId { get; set; }
    }
}
