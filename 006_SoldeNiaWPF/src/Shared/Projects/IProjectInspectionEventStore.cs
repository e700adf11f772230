using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The inspection event categories of a project, with their events.
/// </summary>
public interface IProjectInspectionEventStore
{
    Task<IReadOnlyList<InspectionEventCategory>> GetCategoriesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces all saved categories and events with these.
    /// </summary>
    Task SaveCategoriesAsync(IEnumerable<InspectionEventCategory> categories, CancellationToken cancellationToken = default);
}
