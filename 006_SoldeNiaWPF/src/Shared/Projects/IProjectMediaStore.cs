using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// The stills and videos recorded into a project.
/// </summary>
public interface IProjectMediaStore
{
    Task AddImageAsync(ImageInfo image, CancellationToken cancellationToken = default);

    Task AddVideoAsync(VideoInfo video, CancellationToken cancellationToken = default);

    Task<ImageInfo?> GetFirstImageAsync(CancellationToken cancellationToken = default);

    Task<VideoInfo?> GetFirstVideoAsync(CancellationToken cancellationToken = default);

    Task<ImageInfo?> GetImageAtTimeAsync(DateTimeOffset dateTimeOffset, int channel, TimeSpan tolerance, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImageInfo>> GetImagesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<VideoInfo>> GetVideosAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the duration of the saved video with the same path, channel and session.
    /// </summary>
    Task UpdateVideoAsync(VideoInfo video, CancellationToken cancellationToken = default);
}
