using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using MPLATFORMLib;

namespace SoldeNia.WPF.Shared.Medialooks
{
    /// <summary>
    /// Helpers for the objects MPlatform hands out.
    /// </summary>
    public static class MedialooksFrameConverter
    {
        /// <summary>
        /// Copies the picture of a frame (32-bit, top row first) into a new bitmap, which the caller
        /// disposes. The frame itself is left to the caller to release.
        /// </summary>
        public static Bitmap MFrame2Bitmap(ref MFrame frame)
        {
            if (frame is null)
            {
                throw new ArgumentNullException(nameof(frame), "No frame was given.");
            }

            frame.FrameAVPropsGet(out M_AV_PROPS props);
            frame.FrameVideoGetBytes(out int size, out long pointer);
            var video = props.vidProps;
            int height = Math.Abs(video.nHeight);
            if (video.nWidth <= 0 || height == 0 || pointer == 0 || size < video.nRowBytes * height)
            {
                throw new InvalidOperationException("The frame holds no picture.");
            }

            var bitmap = new Bitmap(video.nWidth, height);
            var data = bitmap.LockBits(new Rectangle(0, 0, video.nWidth, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                var row = new byte[Math.Min(video.nRowBytes, data.Stride)];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(new IntPtr(pointer + (long)y * video.nRowBytes), row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }

        /// <summary>
        /// Releases a COM object MPlatform passed in an event, so it is not held until the next
        /// garbage collection. Objects that are not COM objects are left alone.
        /// </summary>
        public static void ReleaseComObj(object comObject)
        {
            if (comObject is not null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
    }
}
