/*
 * Holds the credentials and resolved stream address for one ONVIF camera. It looks up the RTSP
 * address through the injected grabber and raises IsFetchingAddress while that lookup runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;

namespace SymeBex.FenreRia.ViewModels
{
    public class OnvifCameraControlVM : ObservableObject,
        IRTSPCamera
    {
        private readonly IRTSPGrabber rtspGrabber;

        private bool isFetchingAddress;
        private string password;
        private Uri rtspAddress;
        private string username;

        public OnvifCameraControlVM(IOnvifCamera camera, IRTSPGrabber rtspGrabber)
        {
            this.Camera = camera;
            this.rtspGrabber = rtspGrabber;
        }

        public IOnvifCamera Camera { get; }

        public bool IsFetchingAddress
        {
            get => this.isFetchingAddress;
            set => this.Set(nameof(this.IsFetchingAddress), ref this.isFetchingAddress, value);
        }

        public string Password
        {

            get => this.password;
            set => this.Set(nameof(this.Password), ref this.password, value);
        }

        public Uri RTSPAddress
        {
            get => this.rtspAddress;
            private set => this.Set(nameof(this.RTSPAddress), ref this.rtspAddress, value);
        }

        public string Username
        {

            get => this.username;
            set => this.Set(nameof(this.Username), ref this.username, value);
        }

        public async Task<Uri> GetRTSPAddress()
        {
            // Cameras whose name contains a fixed model substring, ignoring case, get an address
            // built from their IP with port 5540 and path ch0, without a lookup. This path leaves
            // RTSPAddress and IsFetchingAddress untouched.
            if (this.Camera.CameraName.ToLower().Contains("rayfin"))
            {
                return new Uri("rtsp://" + this.Camera.IPAddress + ":5540/ch0");
            }

            this.IsFetchingAddress = true;
            Uri address;
            try
            {
                // Uses the current username and password fields. Exceptions reach the caller after
                // the finally block runs.
                address = await this.rtspGrabber.GetRTSPUriAsync(this.username, this.password, this.Camera.IPAddress)
                        .ConfigureAwait(false);
                // A null result is still returned but leaves the previous RTSPAddress in place.
                if (address != null)
                {
                    this.RTSPAddress = address;
                }
            }
            finally
            {
                // Reset whether the lookup returned or threw.
                this.IsFetchingAddress = false;
            }
            return address;
        }
    }
}
