/*
 * Turns a video resolution and encoder name into a rough bitrate figure: the encoder name sets a
 * codec scale of 1, 2 or 3, and the height band sets a multiplier of 2, 4 or 16.
 */
using System;
using System.Drawing;

namespace SymeBex.DVR.Helpers
{
    public class Encoding
    {
        public static float GetBitrate(Size resolution, string encoder)
        {
            if (encoder == null)
            {
                throw new ArgumentNullException(nameof(encoder));
            }

            int codecScale = 2; // h264
            // Lower-casing makes the match case-insensitive. Example: "N265" at 1080 pixels high
            // gives 4 * 1 = 4, and an unknown encoder at 2160 high gives 16 * 2 = 32.
            encoder = encoder.ToLower();
            if (encoder == "n265" || encoder == "q265hw")
            {
                codecScale = 1; // h265/hevc
            }
            else if (encoder == "mpeg4")
            {
                codecScale = 3; //mpeg4
            }

            if (resolution.Height <= 720)
            {
                return 2 * codecScale;
            }

            if (resolution.Height <= 1080)
            {
                return 4 * codecScale;
            }

            return 16 * codecScale;
        }

    }
}
