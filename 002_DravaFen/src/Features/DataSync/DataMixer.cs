/*
 * Widens the video by a 480-pixel strip and draws a QR code of the latest relayed data in that
 * strip. The constructor sets the input's output format to the wider size, starts a mixer in that
 * format and adds the input stream as an element. AddOverlay attaches the character-generator
 * plugin and draws the default code. DataRelayService notices feed EmbedData, rate-limited by a
 * timer: each tick sets encodeFlag and each draw clears it. Close stops the timer, the notices and
 * the mixer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Timers;

using MLCHARGENLib;

using MPLATFORMLib;

using QRCoder;

using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.Unsorted;

using Timer = System.Timers.Timer;

namespace DravaFen.Features.DataSync
{
    public class DataMixer : IMixer
    {
        private readonly CoMLCharGenClass qrCodeOverlay = new();
        private readonly QRCodeGenerator qrGenerator = new();
        private bool encodeFlag = true;
        private string qrId = string.Empty;

        // QR code data limit is 300 characters
        private const string DefaultData = "No Data";
        private const int MaxDataLength = 300;
        private const int QrCodeSize = 480;
        private readonly DataRelayService dataOutput;
        private readonly MMixerClass mixer;
        private Timer encodeTimer;
        private bool overlayAdded;

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public DataMixer(IMFormat input, DataRelayService dataOutput, int encodeFrequency)
        {
            this.dataOutput = dataOutput;
            input.FormatVideoGet(eMFormatType.eMFT_Input, out var format, out _, out _);
            var width = format.nWidth;
            // The height must be at least QrCodeSize so the 480x480 code fits in the added strip.
            // A zero width is rejected as well.
            if (width == 0 || format.nHeight < QrCodeSize)
            {
                throw new ArgumentException($"Input resolution is invalid for embedding data. {width}x{format.nHeight}");
            }

            if (encodeFrequency <= 0)
            {
                // avoid divide by zero
                encodeFrequency = 1;
            }

            // The interval is one second divided by the frequency: 4 Hz gives 250 ms, and 0 or
            // less is treated as 1 Hz, which gives 1000 ms.
            encodeTimer = new(TimeSpan.FromSeconds(1d / encodeFrequency).TotalMilliseconds);
            encodeTimer.Elapsed += (_, _) =>
            {
                encodeFlag = true;
            };
            encodeTimer.Start();

            // set output mixer to be wider than the input to embed the QR code
            format.nWidth = width + QrCodeSize;
            // Two bytes per pixel per row: a 1920-wide input becomes 2400 pixels wide with 4800
            // row bytes.
            format.nRowBytes = (width + QrCodeSize) * 2;
            format.nAspectY = 9; // 16:9
            // AspectX comes from the new width with AspectY fixed at 9, using integer division:
            // for 2400x1080, (2400*9)/1080 = 20.
            format.nAspectX = (short)(((width + QrCodeSize) * 9) / format.nHeight);
            format.eVideoFormat = eMVideoFormat.eMVF_Custom;

            input.FormatVideoSet(eMFormatType.eMFT_Output, format);
            dataOutput.Notify += DataOutput_Notify;

            // mixer for scaling and adding the QR code to the scaled output
            mixer = new();
            mixer.FormatVideoSet(eMFormatType.eMFT_Output, format);
            mixer.ObjectStart(null);
            mixer.FilePlayStart();

            mixer.ElementsGetByIndex(0, out var element); // get "Del_1"
            string streamKey = "stream_1";
            if (element is not null)
            {
                // The input keeps its own pixel width inside the wider frame: for 1920 plus 480, w
                // = 1920/2400 = 0.8 and x = -0.5 + 0.4 = -0.1.
                double horizontalRatio = (double)width / format.nWidth;

                mixer.StreamsAdd(streamKey, input, "live_src", string.Empty, out var _);

                ((IMElements)element).ElementsAdd(string.Empty, "video", $"stream_id={streamKey} w={horizontalRatio} h=1 x={-0.5 + (horizontalRatio * 0.5)} y=0 show=1", out var _);
            }
        }

        public IMPlugins Mixer => mixer;

        public void AddOverlay()
        {
            mixer.PluginsAdd(qrCodeOverlay, 0);
            overlayAdded = true;

            // Draws the default code at once only if encodeFlag is still set. Otherwise the first
            // code waits for a notice after the next tick.
            EmbedData(DefaultData);
        }

        public void Close()
        {
            encodeTimer.Stop();
            dataOutput.Notify -= DataOutput_Notify;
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

        private void DataOutput_Notify(object? sender, NotifyEventArgs e)
        {
            // QR Code creation is relatively expensive
            // EmbedData is limited by the encode frequency to conserve performance
            if (!encodeFlag)
            {
                return;
            }

            if (e.MessageType == MessageTypes.Data)
            {
                EmbedData(e.Message);
            }
        }

        private void EmbedData(string data)
        {
            if (!encodeFlag)
            {
                return;
            }

            if (!overlayAdded)
            {
                // QR code overlays need to be added after its object has started
                return;
            }

            if (string.IsNullOrEmpty(data))
            {
                data = DefaultData;
            }

            var qr = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q);
            var code = new QRCode(qr);
            // GetGraphic(6) uses 6 pixels per module, so the bitmap size grows with the data
            // length. Scaling to 480x480 gives every code the same size.
            var output = code.GetGraphic(6);
            output = new Bitmap(output, new Size(QrCodeSize, QrCodeSize));
            try
            {
                // make sure our full 480x480 QrCode fits in
                // old qr codes may not have the right dimensions after resizing so they need to be removed

                if (!string.IsNullOrEmpty(qrId))
                {
                    qrCodeOverlay.RemoveItem(qrId, 0);
                }

                // GetHbitmap creates a GDI bitmap owned by the caller. The finally block frees it
                // whether AddImageByHandle returns or throws.
                var hBitmap = output.GetHbitmap();
                try
                {
                    _ = qrCodeOverlay.AddImageByHandle(hBitmap.ToInt32(), 0, 0, 0, 0, ref qrId);
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
                _ = qrCodeOverlay.SetItemSize(qrId, QrCodeSize, QrCodeSize, default, default);
                _ = qrCodeOverlay.SetItemAnchorPos(qrId, eCG_Align.CG_ALIGN_RIGHT, eCG_Align.CG_ALIGN_BOTTOM);
                _ = qrCodeOverlay.ShowItem(qrId, 1, 0);
            }
            catch
            {
                // some resolutions aren't supported for some reason
            }

            // This line is also reached after a caught failure, so a failed draw waits for the
            // next tick instead of retrying on every notice.
            encodeFlag = false;
        }
    }
}
