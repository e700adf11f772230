using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// Writes a still to the picture path, or to the path given.
    /// </summary>
    public interface IAsyncPictureSaver
    {
        Task<FileInfo?> SavePictureAddExifAsync(Stream imageStream);

        Task<FileInfo?> SavePictureAddExifAsync(Stream imageStream, string path);

        Task<FileInfo?> SavePictureAsync(Stream imageStream);

        Task<FileInfo?> SavePictureAsync(Stream imageStream, string path);
    }
}
