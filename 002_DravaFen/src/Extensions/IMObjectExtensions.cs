/*
 * Turns the loudness of an object's first audio track into a level from 0 to 100, with sentinel
 * results: 0 for null, -100 when there is no audio track, -1 on any exception.
 */
using System;
using MPLATFORMLib;

namespace DravaFen.Extensions
{
    public static class IMObjectExtensions
    {
        public static double GetAudioLevel(this IMObject obj)
        {
            if (obj == null) return 0;

            try
            {
                if (obj is not IMAudio audio) return -100;

                audio.AudioTracksGetCount(out int countAudio);
                if (countAudio <= 0) return -100; 

                audio.AudioTrackGetByIndex(0, out var name, out var audioTrack);
                if (audioTrack == null) return -100; 

                audioTrack.TrackLoudnessGet(out _, out var arrowVOL);
                audioTrack.TrackChannelsGet(out _, out _, out int channels);

                // Reads the last channel's meter; for example -20 gives vol -1, so 10^1 × 2 = 20,
                // while 0 gives 200, clamped to 100.
                float vol = arrowVOL.arrVUMeter[channels - 1] / 20;
                double v = Math.Pow(10, vol + 2) * 2;
                v = v > 100 ? 100 : v;
                v = v < 0 ? 0 : v;

                return v;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
