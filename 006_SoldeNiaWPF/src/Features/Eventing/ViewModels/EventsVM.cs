/*
 * Keeps a copy of the service's events for the UI. Each logged event is added to it, and each load
 * replaces the whole list; both changes run through the dispatcher. Adding an event logs it
 * through EventsService with an empty category, so the service picks the category that holds an
 * event of that name. A still is asked for only when a record comes back and that inspection event
 * takes stills.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using System.Collections.ObjectModel;

namespace SoldeNia.WPF.Features.Eventing.ViewModels
{
    /// <summary>
    /// The logged events and the categories to log new ones from. A new event is logged at the
    /// time it is created, and a still is asked for when its inspection event takes one.
    /// </summary>
    public class EventsVM : ObservableObject, ISetting
    {
        private readonly IAppStateService appStateService;
        private readonly IDispatcher dispatcher;
        private readonly IEventCaptureNotifier eventCaptureNotifier;
        private readonly EventsService eventsService;
        private AsyncRelayCommand<InspectionEvent>? addEventCmd;

        public EventsVM(EventsService eventsService, EventSelectionService selection, IAppStateService appStateService, IEventCaptureNotifier eventCaptureNotifier, IDispatcher dispatcher)
        {
            this.eventsService = eventsService;
            this.Selection = selection;
            this.appStateService = appStateService;
            this.eventCaptureNotifier = eventCaptureNotifier;
            this.dispatcher = dispatcher;
            // Every change to the bound collection goes through OnUi, so it runs on the
            // dispatcher's thread.
            eventsService.EventLogged += (_, e) => OnUi(() => Events.Add(e));
            eventsService.Loaded += (_, _) => OnUi(Reload);
        }

        public AsyncRelayCommand<InspectionEvent> AddEventCmd => addEventCmd ??= new AsyncRelayCommand<InspectionEvent>(AddEventAsync);

        public IEnumerable<InspectionEventCategory> Categories => eventsService.Categories;

        public ObservableCollection<EventRecord> Events { get; } = [];

        public EventSelectionService Selection { get; }

        public Task ApplySettingsAsync(object clone) => Task.CompletedTask;

        private async Task AddEventAsync(InspectionEvent? inspectionEvent)
        {
            if (inspectionEvent is null)
            {
                return;
            }

            // LogEventAsync returns a null record when no project is open, so no still is asked
            // for then.
            var record = await eventsService.LogEventAsync(DateTimeOffset.Now, string.Empty, inspectionEvent.Name, (Severity)inspectionEvent.Severity, string.Empty);
            if (record is not null && inspectionEvent.TakeStill)
            {
                eventCaptureNotifier.NotifyEventCaptured(record);
            }
        }

        private void OnUi(Action action)
        {
            // Late notifications while the program closes are dropped.
            if (!appStateService.IsShuttingDown())
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Rebuilds the list from the service's events and announces Categories again, since
        /// LoadAsync may have replaced them.
        /// </summary>
        private void Reload()
        {
            Events.Clear();
            foreach (var e in eventsService.Events)
            {
                Events.Add(e);
            }

            OnPropertyChanged(nameof(Categories));
        }
    }
}
