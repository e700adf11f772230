using DravaFen.API.Interfaces;
using DravaFen.Services;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Takes a still on the camera and returns the full JPEG, which the camera does not keep; the
    /// picture has no EXIF yet, so the caller adds it.
    /// </summary>
    public class RayfinStillService : IAsyncPictureTaker
    {
        private readonly RestHelper restHelper;

        public RayfinStillService(RestHelper restHelper, ExifService exifService, SystemInfoVM cameraDevice)
        {
            this.restHelper = restHelper;
        }

        /// <summary>
        /// With no camera or no reply the stream is empty.
        /// </summary>
        public async Task<(Stream, bool)> TakePictureAsync()
        {
            var response = restHelper.IsConnected ? await restHelper.RestGetResponseAsync("still/take", 10000) : null;
            if (response == null || !response.IsSuccessStatusCode)
            {
                return (new MemoryStream(), false);
            }
            return (await response.Content.ReadAsStreamAsync(), false);
        }
    }
}
