using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// A source of stills: the image stream, and whether it already carries EXIF (JPEG).
    /// </summary>
    public interface IAsyncPictureTaker
    {
        Task<(Stream, bool)> TakePictureAsync();
    }
}
