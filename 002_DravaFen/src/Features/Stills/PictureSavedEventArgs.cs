/*
 * Record carrying a saved file and its channel number.
 */
using System.IO;

namespace DravaFen.Features.Stills
{
    public record PictureSavedEventArgs(FileInfo SavedFile, int ChannelNumber);
}
