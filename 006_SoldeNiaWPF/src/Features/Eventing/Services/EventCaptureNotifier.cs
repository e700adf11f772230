/*
 * Passes each event record given to NotifyEventCaptured straight to the EventCaptured subscribers,
 * on the caller's thread.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    public class EventCaptureNotifier : IEventCaptureNotifier
    {
        public event EventHandler<EventRecord>? EventCaptured;

        public void NotifyEventCaptured(EventRecord eventRecord)
        {
            EventCaptured?.Invoke(this, eventRecord);
        }
    }
}
