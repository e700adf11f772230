using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// Writes a taken still to disk, as it is or with EXIF added, to a parsed or given path.
    /// </summary>
    public interface IAsyncPictureSaver
    {
        Task<FileInfo?> SavePictureAsync(Stream imageStream);

        Task<FileInfo?> SavePictureAsync(Stream imageStream, string path);

        Task<FileInfo?> SavePictureAddExifAsync(Stream imageStream);

        Task<FileInfo?> SavePictureAddExifAsync(Stream imageStream, string path);
    }
}
