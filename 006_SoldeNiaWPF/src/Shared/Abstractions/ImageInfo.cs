using System;

namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// A still image file: where it is, on which channel and when it was taken.
    /// </summary>
    public class ImageInfo
    {
        public int ChannelNumber { get; set; }

        public DateTimeOffset Created { get; set; }

        public string Path { get; set; }
    }
}
