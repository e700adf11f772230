using System.Drawing;

namespace SoldeNia.Core.Desktop.Models
{
    /// <summary>
    /// class to define the dimenionso of the stream quality
    /// </summary>
    public class StreamQuality
    {
        #region bitrate

        /// <summary>
        /// Immutable frame size and bitrate for a stream, in bits per second as the presets show.
        /// For example, 1280x720 at 5,000,000 is the medium preset.
        /// </summary>
        private readonly int bitrate;
        #endregion

        #region resolution

        private Size resolution;
        #endregion

        /// <summary>
        /// public constructor
        /// </summary>
        /// <param name="resolution">The size of the frame.</param>
        /// <param name="bitrate">Thew bitrate of the data over the stream.</param>
        public StreamQuality(Size resolution, int bitrate)
        {
            this.resolution = resolution;
            this.bitrate = bitrate;
        }

        /// <summary>
        /// The bitrate of the stream
        /// </summary>
        public int Bitrate => bitrate;


        /// <summary>
        /// THe resolutiopn (fram size) of the screen
        /// </summary>
        public Size Resolution => resolution;
    }
}
