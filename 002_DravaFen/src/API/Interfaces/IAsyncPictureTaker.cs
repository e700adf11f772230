using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// A source of stills; the flag tells whether the picture already carries EXIF.
    /// </summary>
    public interface IAsyncPictureTaker
    {
        Task<(Stream, bool)> TakePictureAsync();
    }
}
