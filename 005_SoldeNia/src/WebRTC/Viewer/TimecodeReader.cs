/*
 * Reads a binary timecode strip from the bottom 32 rows of live frames and exposes it as Timecode
 * and through Now(). When started, the frame callback fetches the current frame and wraps its
 * pixel buffer in a bitmap. It then copies the bottom strip, samples 32 cells across it as bits,
 * and parses hours, minutes, seconds and a frame count into a time. Start and Stop only gate the
 * callback. After a frame is processed, the COM frame is released and a garbage collection is
 * forced.
 */
using GalaSoft.MvvmLight;
using MPLATFORMLib;
using SoldeNia.WPF.Shared.TimeSource;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using SoldeNia.WPF.Shared.Medialooks;

namespace SoldeNia.WebRTC.Viewer
{
    public class TimecodeReader : ObservableObject, ITimeSourceService
    {
        private readonly MLiveClass mLiveClass;

        /// <summary>
        /// Frames that arrive while this is false are ignored.
        /// </summary>
        private bool isStarted;
        private DateTimeOffset timecode;
        public DateTimeOffset Timecode
        {
            get => timecode;
            private set => Set(ref timecode, value);
        }

        public DateTimeOffset Now() => Timecode;

        public void Start()
        {
            isStarted = true;
        }

        public void Stop()
        {
            isStarted = false;
        }

        private string Decode(Bitmap b, int start, int end)
        {
            // The strip is split into 32 equal cells, each sampled at its centre on row 16. A
            // pixel with every channel below 128 reads as 0 and any other pixel as 1, most
            // significant bit first. For example, a width of 1280 gives 40 px cells sampled at x =
            // 20, 60, 100 and so on.
            int width = b.Width / 32;
            string s = "";
            for (int i = start; i < end; i++)
            {
                int x = width / 2 + i * width;
                Color color = b.GetPixel(x, 16);
                if (color.R < 128 && color.G < 128 && color.B < 128)
                {
                    s += "0";
                }
                else
                {
                    s += "1";
                }
            }
            return s;
        }

        private string GetTime(Bitmap b)
        {
            int hrs = Convert.ToInt32(Decode(b, 0, 8), 2);
            int min = Convert.ToInt32(Decode(b, 8, 16), 2);
            int sec = Convert.ToInt32(Decode(b, 16, 24), 2);
            int frm = Convert.ToInt32(Decode(b, 24, 32), 2);
            // Frames are converted to milliseconds at 33 ms each. For example, the bytes 12, 34,
            // 56 and 15 give "12:34:56.495".
            int ms = frm * 33;

            return $"{hrs:D2}:{min:D2}:{sec:D2}.{ms:D3}";
        }

        private Bitmap MFrame2Bitmap(ref MFrame mFrame, out M_VID_PROPS vidProps)
        {
            // The bitmap wraps the frame's native buffer without copying, so it is only valid
            // while that buffer is alive.
            mFrame.FrameVideoGetBytes(out int dataSize, out long pVidData);
            mFrame.FrameAVPropsGet(out M_AV_PROPS avProps);

            Bitmap? bitmap = null;
            try
            {
                // A negative height, meaning a bottom-up layout, is made positive. A constructor
                // failure leaves the result null, which ParseFrame checks.
                bitmap = new Bitmap(avProps.vidProps.nWidth, Math.Abs(avProps.vidProps.nHeight),
                       avProps.vidProps.nRowBytes, System.Drawing.Imaging.PixelFormat.Format32bppRgb, new IntPtr(pVidData));
            }
            catch (Exception)
            {
            }
            vidProps = avProps.vidProps;
            return bitmap;
        }

        private void MLiveClass_OnFrameSafe(string bsChannelID, object pMFrame)
        {
            if (!isStarted)
                return;

            ParseFrame();
        }

        private void ParseFrame()
        {
            mLiveClass.ObjectFrameGet(out MFrame mFrame, string.Empty);
            if (mFrame == null)
            {
                GC.Collect();
                return;
            }

            using Bitmap bitmap = MFrame2Bitmap(ref mFrame, out M_VID_PROPS vidProps);
            if (bitmap == null)
            {
                MedialooksFrameConverter.ReleaseComObj(mFrame);
                GC.Collect();
                return;
            }

            using Bitmap timecodeStrip = bitmap.Clone(
                    new Rectangle(0, bitmap.Height - 32, bitmap.Width, 32), bitmap.PixelFormat);

            // Only text that DateTime.TryParse accepts updates Timecode. Because only a time is
            // parsed, the date part is today's date.
            if (DateTime.TryParse(GetTime(timecodeStrip), out DateTime value))
            {
                TimeSpan time = DateTime.UtcNow - value;
                Timecode = value;
            }

            MedialooksFrameConverter.ReleaseComObj(mFrame);
            GC.Collect();
        }
    }
}
