/*
 * Holds the event the user has selected and raises SelectionChanged only when a different record,
 * or null, replaces it.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    /// <summary>
    /// The logged event the user has selected.
    /// </summary>
    public class EventSelectionService
    {
        public event EventHandler<EventRecord?>? SelectionChanged;

        public EventRecord? SelectedEvent { get; private set; }

        public void Select(EventRecord? eventRecord)
        {
            // Compared with ==, so selecting the current record again raises nothing.
            if (SelectedEvent == eventRecord)
            {
                return;
            }

            SelectedEvent = eventRecord;
            SelectionChanged?.Invoke(this, eventRecord);
        }
    }
}
