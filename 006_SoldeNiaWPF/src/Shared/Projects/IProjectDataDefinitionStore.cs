using SoldeNia.WPF.Features.DataDefinition;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The data definitions in use when the project was recorded.
/// </summary>
public interface IProjectDataDefinitionStore
{
    Task<IReadOnlyList<DataDefinition>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces all saved definitions with these.
    /// </summary>
    Task SaveAsync(IEnumerable<DataDefinition> definitions, CancellationToken cancellationToken = default);
}
