using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The event records of a project.
/// </summary>
public interface IProjectEventStore
{
    /// <summary>
    /// Saves the record and returns it with its new Id.
    /// </summary>
    Task<EventRecord> AddAsync(EventRecord eventRecord, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EventRecord>> GetAllAsync(CancellationToken cancellationToken = default);

    Task UpdateAsync(EventRecord eventRecord, CancellationToken cancellationToken = default);
}
