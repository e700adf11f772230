using System.IO;
using System.Text.Json;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Shared.EventLogs;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// Holds the project of the folder last given to InitializeAsync: the project's details are kept in
/// a JSON file in the folder and its records in the database the stores factory opens there.
/// </summary>
public sealed class ProjectContext : IProjectContext
{
    public const string DetailsFileName = "ProjectDetails.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object saveLock = new();
    private readonly IProjectStoresFactory storesFactory;
    private IProjectStores stores;

    public ProjectContext(IProjectStoresFactory storesFactory)
    {
        this.storesFactory = storesFactory ?? throw new ArgumentNullException(nameof(storesFactory));
    }

    public event EventHandler<IProject> ProjectChanged;

    public IProjectDataDefinitionStore DataDefinitions => stores?.DataDefinitions;

    public IProjectDataLogStore DataLogs => stores?.DataLogs;

    public IProjectEventStore Events => stores?.Events;

    public IProjectInspectionEventStore InspectionEvents => stores?.InspectionEvents;

    public bool IsLoaded => Project is not null;

    public IProjectMediaStore Media => stores?.Media;

    public IProject Project { get; private set; }

    public DirectoryInfo ProjectDirectory { get; private set; }

    /// <summary>
    /// Opens the project of the folder, creating the folder, its database and its details file
    /// when they do not exist yet. When opening fails the previous project stays open.
    /// </summary>
    public async Task InitializeAsync(DirectoryInfo projectDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(projectDirectory);
        projectDirectory.Create();

        var newStores = storesFactory.Create(projectDirectory);
        await newStores.EnsureCreatedAsync(cancellationToken);

        var details = LoadDetails(projectDirectory) ?? new ProjectDetails();

        stores = newStores;
        ProjectDirectory = projectDirectory;
        Project = new Project(storesFactory.GetDatabasePath(projectDirectory), details);
        RequestSave();
        ProjectChanged?.Invoke(this, Project);
    }

    /// <summary>
    /// Writes the details of the open project to its details file now. Does nothing when no project
    /// is open.
    /// </summary>
    public void RequestSave()
    {
        var project = Project;
        var directory = ProjectDirectory;
        if (project is null || directory is null)
        {
            return;
        }

        lock (saveLock)
        {
            try
            {
                File.WriteAllText(Path.Combine(directory.FullName, DetailsFileName), JsonSerializer.Serialize(project.ProjectDetails, JsonOptions));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                EventLogService.WriteEntry(nameof(ProjectContext), nameof(RequestSave), "Could not save the project details: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }

    private static ProjectDetails LoadDetails(DirectoryInfo projectDirectory)
    {
        var file = Path.Combine(projectDirectory.FullName, DetailsFileName);
        if (!File.Exists(file))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ProjectDetails>(File.ReadAllText(file));
        }
        catch (JsonException ex)
        {
            EventLogService.WriteEntry(nameof(ProjectContext), nameof(InitializeAsync), "Unreadable project details, starting with empty ones: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            return null;
        }
    }
}
