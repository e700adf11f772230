using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    /// <summary>
    /// Takes a still for every captured event.
    /// </summary>
    public class EventImageCaptureService
    {
        private readonly IImageCaptureService imageCaptureService;

        public EventImageCaptureService(IImageCaptureService imageCaptureService, IEventCaptureNotifier eventCaptureNotifier)
        {
            this.imageCaptureService = imageCaptureService;
            eventCaptureNotifier.EventCaptured += EventCaptureNotifier_EventCaptured;
        }

        /// <summary>
        /// Async void because it is an event handler; a failed still is not seen by the notifier.
        /// </summary>
        private async void EventCaptureNotifier_EventCaptured(object? sender, EventRecord e)
        {
            await imageCaptureService.TakeImageAsync();
        }
    }
}
