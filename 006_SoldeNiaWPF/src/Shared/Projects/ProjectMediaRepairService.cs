using System.IO;
using SoldeNia.WPF.Shared.Media;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// Fills in the durations of videos whose recording stopped before the duration was written, by
/// reading them from the files.
/// </summary>
public sealed class ProjectMediaRepairService : IProjectMediaRepairService
{
    private readonly IVideoMetadataService videoMetadataService;

    public ProjectMediaRepairService(IVideoMetadataService videoMetadataService)
    {
        this.videoMetadataService = videoMetadataService ?? throw new ArgumentNullException(nameof(videoMetadataService));
    }

    public async Task EnsureVideoDurationsAsync(DirectoryInfo projectDirectory, IProjectMediaStore media, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(projectDirectory);
        ArgumentNullException.ThrowIfNull(media);

        foreach (var video in await media.GetVideosAsync(cancellationToken))
        {
            if (video.Duration > TimeSpan.Zero)
            {
                continue;
            }

            // Stored paths are relative to the project folder.
            var file = Path.IsPathRooted(video.Path) ? video.Path : Path.Combine(projectDirectory.FullName, video.Path);
            if (!File.Exists(file))
            {
                continue;
            }

            var duration = await videoMetadataService.GetDurationAsync(file, cancellationToken);
            if (duration is { } d && d > TimeSpan.Zero)
            {
                video.Duration = d;
                await media.UpdateVideoAsync(video, cancellationToken);
            }
        }
    }
}
