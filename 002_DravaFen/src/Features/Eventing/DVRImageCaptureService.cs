/*
 * Captures an image by asking the multichannel framegrabber view model to take a framegrab, but
 * does nothing while that view model reports RDI running.
 */
using SoldeNia.WPF.Features.Eventing.Services;
using DravaFen.Features.Grid;
using System.Threading;
using System.Threading.Tasks;

namespace DravaFen.Features.Eventing
{
    internal class DVRImageCaptureService : IImageCaptureService
    {
        private readonly MultiChannelFramegrabberVM framegrabberVM;

        public DVRImageCaptureService(MultiChannelFramegrabberVM framegrabberVM)
        {
            this.framegrabberVM = framegrabberVM;
        }

        public async Task TakeImageAsync(CancellationToken cancellationToken = default)
        {
            if (framegrabberVM.IsRDIRunning()) return;

            framegrabberVM.TakeFramegrab();
        }
    }
}
