namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Represents an entity used to store information about a captured still image.
/// </summary>
public sealed class ImageInfoEntity
{
    /// <summary>
    /// Gets or sets the acquisition channel number.
    /// </summary>
    public int ChannelNumber { get; set; }

    /// <summary>
    /// Gets or sets the timestamp of when the image was captured (stored in UTC time).
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the image entity.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the path to the stored image file.
    /// </summary>
    public string Path { get; set; }
}
