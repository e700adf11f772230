using MPLATFORMLib;
using SymeBex.FenreRia.Models;
using System.Collections.Generic;

namespace DravaFen.Features.VideoSync
{
    /// <summary>
    /// Exposes a new MPlatform mixer holding the source of each preview passed in as a stream.
    /// </summary>
    public class VideoMixer
    {
        public MMixerClass Mixer { get; } = new();

        public VideoMixer(IEnumerable<SoldeNiaPreview> previews)
        {
            var i = 0;
            foreach (var preview in previews)
            {
                Mixer.StreamsAdd($"stream_{i++}", preview.GetSource(), "live_src", string.Empty, out MItem _);
            }
        }
    }
}
