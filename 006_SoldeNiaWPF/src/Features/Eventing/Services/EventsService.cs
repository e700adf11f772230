using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    /// <summary>
    /// The inspection event categories and the logged events of the open project. Events are
    /// stored in the project's event store; with no project open nothing is logged.
    /// </summary>
    public class EventsService
    {
        private readonly IProjectContext projectContext;

        public EventsService(IProjectContext projectContext)
        {
            this.projectContext = projectContext;
        }

        public event EventHandler<EventRecord>? EventLogged;

        public event EventHandler? Loaded;

        /// <summary>
        /// The built-in categories until a project is loaded, then the project's own.
        /// </summary>
        public IReadOnlyList<InspectionEventCategory> Categories { get; private set; } = InspectionEventDefaults.Create();

        public List<EventRecord> Events { get; } = [];

        /// <summary>
        /// The project plan item each new event is logged under.
        /// </summary>
        public Func<string> ProjectPlanItem { get; set; } = () => string.Empty;

        public IEnumerable<InspectionEvent> GetAllEvents() => Categories.SelectMany(c => c.InspectionEvents);

        /// <summary>
        /// Reads the categories and events of the open project. A project without categories is
        /// given the built-in ones, which are saved to it.
        /// </summary>
        public async Task LoadAsync()
        {
            if (!projectContext.IsLoaded)
            {
                throw new InvalidOperationException("No project is open.");
            }

            var categories = await projectContext.InspectionEvents.GetCategoriesAsync();
            if (categories.Count == 0)
            {
                categories = InspectionEventDefaults.Create();
                await projectContext.InspectionEvents.SaveCategoriesAsync(categories);
            }

            Categories = categories;
            Events.Clear();
            Events.AddRange(await projectContext.Events.GetAllAsync());
            Loaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the event in the open project and returns it with its Id, or returns null when no
        /// project is open. An empty category is taken from the category that holds an event of
        /// that name; when none does, the event is stored without a category.
        /// </summary>
        public async Task<EventRecord?> LogEventAsync(DateTimeOffset timestamp, string category, string eventName, Severity severity, string data)
        {
            if (!projectContext.IsLoaded)
            {
                return null;
            }

            if (string.IsNullOrEmpty(category))
            {
                category = Categories.FirstOrDefault(c => c.InspectionEvents.Any(e => e.Name == eventName))?.Name ?? string.Empty;
            }

            var record = await projectContext.Events.AddAsync(new EventRecord(timestamp, category, eventName, severity, data ?? string.Empty, ProjectPlanItem() ?? string.Empty));
            Events.Add(record);
            EventLogged?.Invoke(this, record);
            return record;
        }
    }
}
