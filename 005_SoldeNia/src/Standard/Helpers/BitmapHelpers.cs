/*
 * Converts a GDI+ Bitmap into a WPF BitmapImage by encoding it as BMP into a memory stream and
 * decoding it from there.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace SoldeNia.Standard.Helpers
{
    public static class BitmapHelpers
    {
        public static BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            if(bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                // Rewinds the stream so the decoder starts at the first byte that Save wrote.
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read all pixels at once, so the image stays usable after
                // the using block disposes the stream.
                bitmapimage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
