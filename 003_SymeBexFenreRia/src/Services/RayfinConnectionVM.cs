/*
 * Connects the app to a detected camera through one command that is created lazily. It checks the
 * licence and whether the camera can be reached, and shows a dialog and stops if either check
 * fails. It then asks the camera view model for its RTSP address and copies that address, the
 * camera name and the IP address into the shared RTSP input view model, then runs that view
 * model's auto-detect connect command.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Dialogs;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using SymeBex.FenreRia.ViewModels;
using System.Windows;

namespace SymeBex.FenreRia.Services
{
    public class RayfinConnectionVM
    {
        /// <summary>
        /// Created on the first read of ConnectCmd and reused afterwards, so every binding shares
        /// one command instance.
        /// </summary>
        private RelayCommand<RayfinCameraControlVM?>? connectCmd;
        private readonly RayfinRTSPInputVM inputVm;
        private readonly RayfinRentalAssets rayfinRentalAssets;
        private readonly IDialogService dialog;

        public RayfinConnectionVM(RayfinRTSPInputVM inputVm, RayfinRentalAssets rayfinRentalAssets,
            IDialogService dialog)
        {
            this.inputVm = inputVm;
            this.rayfinRentalAssets = rayfinRentalAssets;
            this.dialog = dialog;
        }

        public RelayCommand<RayfinCameraControlVM?> ConnectCmd
        {
            get
            {
                return connectCmd ?? (connectCmd = new(async o =>
                {
                    // In rental-only mode, a camera not flagged as a rental asset is refused
                    // before any network check. The detection service's connectability check fills
                    // in IsRentalAsset.
                    if (SKUService.AllowOnlyRentalAssets && !o.Camera.IsRentalAsset)
                    {
                        dialog.Show("Connection cannot be establish as Rayfin is unlicensed. Please contact support@camera-vendor.example",
                            "SoldeNia", MessageBoxButton.OK);
                        return;
                    }

                    if (!o.Camera.IsConnectable)
                    {
                        dialog.Show("A network connection cannot be established to this Rayfin. Please contact support@camera-vendor.example",
                            "SoldeNia", MessageBoxButton.OK);
                        return;
                    }

                    // A null address leaves the input view model untouched, with no dialog shown.
                    var rtspAddress = await o.GetRTSPAddress();
                    if (rtspAddress == null) return;

                    // All input fields are set before AutoDetectConnectCmd runs, so the connect
                    // step reads this camera's values rather than the previous camera's values.
                    inputVm.RTSPAddress = rtspAddress.AbsoluteUri;
                    inputVm.CameraName = o.Camera.CameraName;
                    inputVm.IPAddress = o.Camera.IPAddress;
                    inputVm.AutoDetectConnectCmd.Execute(null);
                }));
            }
        }
    }
}
