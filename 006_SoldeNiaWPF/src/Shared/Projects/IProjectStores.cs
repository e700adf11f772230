namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The stores of one project's database.
/// </summary>
public interface IProjectStores
{
    IProjectDataDefinitionStore DataDefinitions { get; }

    IProjectDataLogStore DataLogs { get; }

    IProjectEventStore Events { get; }

    IProjectInspectionEventStore InspectionEvents { get; }

    IProjectMediaStore Media { get; }

    /// <summary>
    /// Creates the database of the project, or brings it up to date.
    /// </summary>
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
}
