namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Represents an entity used to store information about a recorded video.
/// </summary>
public sealed class VideoInfoEntity
{
    public int ChannelNumber { get; set; }

    /// <summary>
    /// When recording started, in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public long DurationTicks { get; set; }

    public long Id { get; set; }

    public string Path { get; set; }

    /// <summary>
    /// The recording session the file belongs to; files split from one recording share it.
    /// </summary>
    public Guid SessionId { get; set; }
}
