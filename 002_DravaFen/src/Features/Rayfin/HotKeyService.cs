using DravaFen.Features.Stills;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// The hot keys of one channel's Rayfin: built with the camera's API helper, its pan and tilt
    /// and the channel's picture taking. The media capture service holds it for the channel.
    /// </summary>
    public class HotKeyService
    {
        public HotKeyService(RestHelper restHelper, PanAndTiltVM rayfinPanTilt, PictureTakingVM pictureTakingVM)
        {
        }
    }
}
