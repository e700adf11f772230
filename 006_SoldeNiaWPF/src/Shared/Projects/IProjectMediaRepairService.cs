using System.IO;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// Repairs the media records of a project.
/// </summary>
public interface IProjectMediaRepairService
{
    /// <summary>
    /// Gives every saved video without a duration the duration read from its file.
    /// </summary>
    Task EnsureVideoDurationsAsync(DirectoryInfo projectDirectory, IProjectMediaStore media, CancellationToken cancellationToken = default);
}
