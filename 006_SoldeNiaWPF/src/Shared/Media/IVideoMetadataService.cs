namespace SoldeNia.WPF.Shared.Media;

/// <summary>
/// Reads facts about a recorded video file.
/// </summary>
public interface IVideoMetadataService
{
    /// <summary>
    /// The length of the video, or null when it cannot be read.
    /// </summary>
    Task<TimeSpan?> GetDurationAsync(string path, CancellationToken cancellationToken = default);
}
