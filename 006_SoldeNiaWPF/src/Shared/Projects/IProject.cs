using SoldeNia.WPF.Features.ProjectDetails;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// A project opened from a folder: its details and the file that holds its data.
/// </summary>
public interface IProject
{
    ProjectDetails ProjectDetails { get; }

    string ProjectFilePath { get; }
}
