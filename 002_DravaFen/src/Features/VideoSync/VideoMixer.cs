using MPLATFORMLib;
using SymeBex.FenreRia.Models;
using System.Collections.Generic;

namespace DravaFen.Features.VideoSync
{
    /// <summary>
    /// Exposes a new MPlatform mixer; the previews passed in are not used.
    /// </summary>
    public class VideoMixer
    {
        public MMixerClass Mixer { get; } = new();

        public VideoMixer(IEnumerable<SoldeNiaPreview> previews)
        {
        }
    }
}
