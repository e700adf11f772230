using System;
using System.Timers;

using MLCHARGENLib;

using MPLATFORMLib;

using SoldeNia.WPF.Shared.TimeSource;

using Timer = System.Timers.Timer;

namespace DravaFen.Features.DataSync
{
    /// <summary>
    /// Draws 32 blocks along the top of the picture, one bit each of the time of day.
    /// </summary>
    public class TimecodeMixer : IMixer
    {
        private readonly CoMLCharGenClass chargen = new();
        private readonly MMixerClass mixer;
        private readonly ITimeSourceService timeSource;
        private Timer encodeTimer;
        private bool overlayAdded;

        public TimecodeMixer(IMFormat input, ITimeSourceService timeSource)
        {
            input.FormatVideoGet(eMFormatType.eMFT_Input, out var format, out _, out _);
            var width = format.nWidth;
            if (width == 0)
            {
                // 1280x720 minimum not required. should be able to handle any HDR or SDR size
                throw new ArgumentException($"Input resolution is invalid for embedding data. {width}x{format.nHeight}");
            }

            // Not resetting swap the frequency on the fly, this is for embedding data in every frame, no reason to scope it down
            encodeTimer = new(TimeSpan.FromMilliseconds(33).TotalMilliseconds);
            encodeTimer.Elapsed += EncodeTimer_Elapsed;
            encodeTimer.Start();

            format.nWidth = width;
            format.nRowBytes = width * 2;
            format.nAspectY = 9; // 16:9
            // Width is kept, so only the aspect is set: 1920 * 9 / 1080 = 16, so 16:9.
            format.nAspectX = (short)((width * 9) / format.nHeight);
            format.eVideoFormat = eMVideoFormat.eMVF_Custom;

            input.FormatVideoSet(eMFormatType.eMFT_Output, format);

            // mixer for scaling and adding timecode to the scaled output
            mixer = new();
            mixer.FormatVideoSet(eMFormatType.eMFT_Output, format);
            mixer.ObjectStart(null);
            mixer.FilePlayStart();
            mixer.PreviewEnable("", 0, 1);

            mixer.ElementsGetByIndex(0, out var element); // get "Del_1"
            string streamKey = "stream_1";
            if (element is not null)
            {
                double horizontalRatio = (double)width / format.nWidth;

                mixer.StreamsAdd(streamKey, input, "live_src", string.Empty, out var _);

                ((IMElements)element).ElementsAdd(string.Empty, "video", $"stream_id={streamKey} w={horizontalRatio} h=1 x={-0.5 + (horizontalRatio * 0.5)} y=0 show=1", out var _);
            }

            // Integer division: 1920 / 32 = 60 pixels per block; leftover pixels stay past the
            // last block.
            var blockWidth = width / 32;

            // set these up once
            for (var i = 0; i < 32; i++)
            {
                var key = i.ToString();
                var graphic = $"<graphics type='rect' color='black' width='{blockWidth}' height='10'/>";
                // Items are keyed "0" to "31" so EmbedData can recolour them by index.
                _ = chargen.AddNewItem(graphic, blockWidth * i, 0, 0, 1, ref key);
            }

            this.timeSource = timeSource;
        }

        public IMPlugins Mixer => mixer;

        public void AddOverlay()
        {
            mixer.PluginsAdd(chargen, 0);
            overlayAdded = true;
        }

        public void Close()
        {
            encodeTimer.Stop();
            mixer.FilePlayStop(0);
            mixer.ObjectClose();
        }

        public void SetFrequency(int hz)
        {
            if (hz <= 0)
            {
                // avoid divide by zero
                hz = 1;
            }

            encodeTimer.Interval = TimeSpan.FromSeconds(1d / hz).TotalMilliseconds;
        }

        private static string TimeToBinary(DateTimeOffset dateTime)
        {
            // RP 138 only has 3 bytes for millis. relevant for x bits of accuracy 0.001 * 60 ~ 8,
            var msBits = (int)Math.Round(dateTime.Millisecond / 33.0);

            // Four 8-bit fields give the 32 bits the blocks show, hours first.
            return ToBinary(dateTime.Hour) + ToBinary(dateTime.Minute) + ToBinary(dateTime.Second) + ToBinary(msBits);
        }

        private static string ToBinary(int myValue)
        {
            var unpadded = Convert.ToString(myValue, 2);

            int count = 0;
            int bits = 8;

            // Pads to a multiple of 8 bits: 5 gives "00000101".
            for (var i = 0; i < unpadded.Length; i += bits)
                count += bits;

            return unpadded.PadLeft(count, '0');
        }

        private void EmbedData()
        {
            if (!overlayAdded)
            {
                // overlays need to be added after its object has started
                return;
            }

            var binary = TimeToBinary(timeSource.Now());

            // pretty simple in this case, but would have to change this in parallel with the mixer's compose
            // binary is so much more efficient
            for (int i = 0; i < 32; i++)
            {
                // '1' becomes a white block and '0' a black one, in the same order as the blocks.
                var color = binary[i] == '0' ? "black" : "white";
                _ = chargen.SetItemProperties(i.ToString(), "graphics::color", color, string.Empty, 0);
            }
        }

        private void EncodeTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            EmbedData();
        }
    }
}
