/*
 * Represents one detected video device, input line and format as a camera choice with its own
 * preview. The constructor builds a PreviewVM over the given preview and this single source.
 * StartPreviewAsync sets the device, starts the source, applies the input line and format, and
 * then starts the preview. StopPreviewAsync stops the source first and the preview after it.
 * CameraInput joins the device name with the friendly format, and its change is raised whenever
 * either part changes.
 */
using GalaSoft.MvvmLight;
using Medialooks.MPlatform;
using Medialooks.MPlatform.Unsorted;
using SoldeNia.Core.Logging;
using SoldeNia.Core.Models;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace SymeBex.FenreRia.ViewModels
{
    public class DetectedVideoVM : ObservableObject, ICamera
    {
        private BitmapSource? bitmap;
        private string? format;
        private string? input;
        private readonly FenreRiaSource live;
        private string? videoDevice;

        public DetectedVideoVM(string device, string input, string format, FenreRiaSource live, IDispatcher dispatcher, SoldeNiaPreview mPreview)
        {
            VideoDevice = device;
            Input = input;
            Format = format;
            this.live = live;
            // The preview is given an array that holds only this object's source.
            PreviewVM = new PreviewVM(mPreview, new[] { live }, dispatcher, 0);
        }

        /// <summary>
        /// A derived value, so the Format and VideoDevice setters raise its change themselves.
        /// </summary>
        public string CameraInput => $"{VideoDevice} {Format.ToFriendlyFormat()}";

        public string Format
        {
            get { return format!; }
            set
            {
                if (Set(ref format, value))
                    RaisePropertyChanged(nameof(CameraInput));
            }
        }

        public BitmapSource? Frame
        {
            get { return bitmap; }
            set { Set(ref bitmap, value); }
        }

        public string Input
        {
            get { return input!; }
            private set { Set(ref input, value); }
        }

        public PreviewVM? PreviewVM { get; private set; }

        public string VideoDevice
        {
            get { return videoDevice!; }
            set
            {
                if (Set(ref videoDevice, value))
                    RaisePropertyChanged(nameof(CameraInput));
            }
        }

        public async Task StartPreviewAsync()
        {
            live.SetDevice("Video", videoDevice!);
            await live.StartAsync().ConfigureAwait(false);

            // The input line and format are set after StartAsync returns, so they are applied to a
            // source that is already running.
            live.DeviceSet("video::line-in", Input, string.Empty);
            live.SetFormat(format!);

            if (PreviewVM != null)
                await PreviewVM.StartAsync().ConfigureAwait(false);
        }

        public async Task StopPreviewAsync()
        {
            await live.StopAsync().ConfigureAwait(false);
            // PreviewVM is set in the constructor and is never replaced anywhere in this class.
            await PreviewVM!.StopAsync().ConfigureAwait(false);
        }
    }
}
