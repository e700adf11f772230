/*
 * Repeatedly copies the current frame from a preview image, runs it through ImageFilters and
 * publishes the result as the bindable EnhancedImage until StopEnhance cancels the loop.
 * EnhanceImage starts the loop on a pool thread. Reading the preview, converting the frame to a
 * GDI image and assigning EnhancedImage all go through the dispatcher. The task returned by
 * EnhanceImage completes when the first frame has been enhanced, which sets IsEnhancing true, or
 * when an out-of-memory failure occurs, which sets it false and cancels the loop.
 */
using Emdalo;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Drawing.Image;

namespace SymeBex.FenreRia.Services
{
    public class ImageEnhancementService : ObservableObject
    {
        private readonly IDispatcher dispatcher;
        private readonly ImageFilters imageFilters = new ImageFilters();
        private readonly SoldeNiaImage previewSource;

        private ImageSource enhancedImage;
        private bool isEnhancing;

        /// <summary>
        /// Replaced on each EnhanceImage call, so StopEnhance cancels only the most recently
        /// started loop.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private CancellationToken token;

        public ImageEnhancementService(SoldeNiaImage source, IDispatcher dispatcher)
        {
            previewSource = source;
            this.dispatcher = dispatcher;
        }

        public ImageSource EnhancedImage { get => enhancedImage; private set => Set(() => EnhancedImage, ref enhancedImage, value); }

        public bool IsEnhancing { get => isEnhancing; set => Set(() => IsEnhancing, ref isEnhancing, value); }

        public async Task EnhanceImage()
        {
            tokenSource = new CancellationTokenSource();
            token = tokenSource.Token;

            // Lets the caller await the first frame's outcome instead of the endless loop;
            // TrySetResult means only the first frame's result counts and later frames leave it
            // unchanged.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            _ = Task.Run(() =>
            {
                // Cancellation is checked once per frame; the token passed to Task.Run only keeps
                // the loop from starting if it is already cancelled.
                while (!token.IsCancellationRequested)
                if (dispatcher.Invoke(() => previewSource) is SoldeNiaImage)
                    {
                        BitmapSource bs = dispatcher.Invoke(() => previewSource.CopyBackBuffer());

                        if (bs is BitmapSource)
                        {
                            // The frame is encoded through the dispatcher, and the resulting GDI
                            // image is disposed after each pass.
                            using (Image source = dispatcher.Invoke(() => ImageWpfToGDI(bs)))
                            try
                            {
                                using (Image enhanced = imageFilters.EnhanceImage(source))
                                {
                                    dispatcher.Invoke(() => EnhancedImage = ImageToSource(enhanced));
                                }
                                tcs.TrySetResult(true);
                            }
                            catch (OutOfMemoryException)
                            {
                                tcs.TrySetResult(false);
                                // Called from the pool thread: it cancels the token so the loop
                                // exits at its next check and resets IsEnhancing.
                                StopEnhance();
                            }
                        }
                    }
            }, token);

            // ConfigureAwait(false) means the IsEnhancing setter, and its change notification, may
            // run on a pool thread.
            IsEnhancing = await tcs.Task.ConfigureAwait(false);
        }

        public void StopEnhance()
        {
            // tokenSource is null until EnhanceImage has run once, so stopping before any start
            // does nothing.
            if (tokenSource == null)
            {
                return;
            }

            tokenSource.Cancel();
            IsEnhancing = false;
        }

        /// <summary>
        /// Saves the GDI image as BMP into memory; the OnLoad cache option makes EndInit read the
        /// whole stream, so the returned BitmapImage stays usable after the stream is disposed.
        /// </summary>
        private static ImageSource ImageToSource(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Seek(0, SeekOrigin.Begin);
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();

                return bi;
            }
        }

        /// <summary>
        /// Encodes the WPF bitmap as BMP, decodes it with Image.FromStream and copies it into a new
        /// Bitmap, because an image from FromStream needs its stream kept open, and this stream is
        /// disposed on return.
        /// </summary>
        private Image ImageWpfToGDI(BitmapSource image)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(image));

                enc.Save(outStream);
                outStream.Flush();

                using (Image streamed = Image.FromStream(outStream))
                {
                    return new Bitmap(streamed);
                }
            }
        }
    }
}
