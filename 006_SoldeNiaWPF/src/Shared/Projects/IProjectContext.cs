using System.IO;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The project currently open and the stores of its data. Until InitializeAsync has run for a
/// folder, Project is null, IsLoaded is false and the stores are null.
/// </summary>
public interface IProjectContext
{
    event EventHandler<IProject> ProjectChanged;

    IProjectDataDefinitionStore DataDefinitions { get; }

    IProjectDataLogStore DataLogs { get; }

    IProjectEventStore Events { get; }

    IProjectInspectionEventStore InspectionEvents { get; }

    bool IsLoaded { get; }

    IProjectMediaStore Media { get; }

    IProject Project { get; }

    DirectoryInfo ProjectDirectory { get; }

    Task InitializeAsync(DirectoryInfo projectDirectory, CancellationToken cancellationToken = default);

    void RequestSave();
}
