/*
 * Resolves the RTSP address of a camera and holds the credentials used to ask for it. A camera
 * whose name contains rayfin, in any letter case, gets a fixed address built from its IP. Any
 * other camera is looked up through the RTSP grabber with the stored user name and password, and
 * IsFetchingAddress is raised during that call. SetIsUpdateAvailable changes the camera and then
 * announces the whole Camera property.
 */
using GalaSoft.MvvmLight;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.ViewModels
{
    public class RayfinCameraControlVM : ObservableObject, IRTSPCamera
    {
        private readonly IRTSPGrabber rtspGrabber;

        private RayfinCamera camera;
        private bool isFetchingAddress = false;
        private bool isUpdating;
        private string password;
        private System.Uri rtspAddress;
        private string username;

        public RayfinCameraControlVM(RayfinCamera camera, IRTSPGrabber rtspGrabber)
        {
            Camera = camera;
            this.rtspGrabber = rtspGrabber;
        }

        public RayfinCamera Camera { get => camera; set => Set(nameof(Camera), ref camera, value); }
        public bool IsFetchingAddress { get => isFetchingAddress; set => Set(nameof(IsFetchingAddress), ref isFetchingAddress, value); }
        public bool IsUpdating { get => isUpdating; set => Set(nameof(IsUpdating), ref isUpdating, value); }
        public string Password { get => password; set => Set(nameof(Password), ref password, value); }
        public System.Uri RTSPAddress { get => rtspAddress; private set => Set(nameof(RTSPAddress), ref rtspAddress, value); }
        public string Username { get => username; set => Set(nameof(Username), ref username, value); }

        public async Task<System.Uri> GetRTSPAddress()
        {
            // This path sets neither IsFetchingAddress nor RTSPAddress; the result joins the
            // camera's IP with port 5540 and path ch0.
            if(Camera.CameraName.ToLower().Contains("rayfin"))
            {
                return new System.Uri($"rtsp://{Camera.IPAddress}:5540/ch0");
            }

            IsFetchingAddress = true;
            System.Uri? address;
            try
            {
                address = await rtspGrabber.GetRTSPUriAsync(username, password, Camera.IPAddress).ConfigureAwait(false);
                // A null answer leaves any earlier RTSPAddress in place, but null is still
                // returned to the caller.
                if(address != null)
                {
                    RTSPAddress = address;
                }
            }
            finally
            {
                // Reset whether the grabber returned or threw.
                IsFetchingAddress = false;
            }

            return address;
        }

        public void SetIsUpdateAvailable(bool isUpdateAvailable)
        {
            // Camera is announced again after the change, so bindings that go through Camera read
            // it again.
            Camera.IsUpdateAvailable = isUpdateAvailable;
            RaisePropertyChanged(nameof(Camera));
        }
    }
}
