using System;

namespace DravaFen.Features.Stills
{
    /// <summary>
    /// Raises PictureSaved for each still written to disk, with its channel.
    /// </summary>
    public interface IPictureSavedNotifier
    {
        event EventHandler<PictureSavedEventArgs> PictureSaved;
    }
}
