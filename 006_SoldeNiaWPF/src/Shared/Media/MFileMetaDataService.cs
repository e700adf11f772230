using System.Globalization;
using MPLATFORMLib;

namespace SoldeNia.WPF.Shared.Media;

/// <summary>
/// Reads the duration of a video by opening it with an MPlatform file object.
/// </summary>
public sealed class MFileMetaDataService : IVideoMetadataService
{
    public Task<TimeSpan?> GetDurationAsync(string path, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var file = new MFileClass();
            try
            {
                file.FileNameSet(path, string.Empty);
                // The file object reports its duration in seconds.
                file.PropsGet("file::info::duration", out string seconds);
                return double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0
                    ? TimeSpan.FromSeconds(s)
                    : (TimeSpan?)null;
            }
            finally
            {
                file.ObjectClose();
            }
        }, cancellationToken);
    }
}
