using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    /// <summary>
    /// Tells the listeners that an event was created whose still should be taken.
    /// </summary>
    public interface IEventCaptureNotifier
    {
        event EventHandler<EventRecord> EventCaptured;

        void NotifyEventCaptured(EventRecord eventRecord);
    }
}
