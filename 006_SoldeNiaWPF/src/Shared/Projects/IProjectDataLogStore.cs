using SoldeNia.WPF.Features.DataLogging;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The data readings logged in a project, by time.
/// </summary>
public interface IProjectDataLogStore
{
    Task AddAsync(DataLog log, CancellationToken cancellationToken = default);

    Task AddRangeAsync(IEnumerable<DataLog> logs, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DataLog>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The data of the reading nearest to the time within the tolerance, or null when there is none.
    /// </summary>
    Task<string?> GetDataAtTimeAsync(DateTimeOffset dateTimeOffset, TimeSpan tolerance, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DataLog>> GetRangeAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default);
}
