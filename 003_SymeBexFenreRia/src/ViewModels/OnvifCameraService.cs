/*
 * Keeps Cameras, a list of camera control view models, matched to the cameras that an ONVIF finder
 * reports. Each found camera is added to seenCameras, and a new view model is made only if no
 * listed camera has the same IP address. When a search completes, listed cameras that were not
 * seen during that search are removed, and seenCameras is cleared for the next search. Both
 * handlers do their work through the dispatcher. IsConnected is a bindable flag that this class
 * never sets itself.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace SymeBex.FenreRia.ViewModels
{
    public class OnvifCameraService : ObservableObject
    {
        private readonly IOnvifCameraFinder cameraFinder;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// When true, cameras whose names contain "rayfin" in any letter case are ignored.
        /// </summary>
        private readonly bool filterRayfins;
        private readonly IRTSPGrabber rtspGrabber;
        private bool? isConnected = false;
        /// <summary>
        /// Holds the cameras reported during the current search; it is emptied when that search
        /// completes.
        /// </summary>
        private readonly IList<IOnvifCamera> seenCameras = new List<IOnvifCamera>();

        public ObservableCollection<OnvifCameraControlVM> Cameras { get; } = new ObservableCollection<OnvifCameraControlVM>();

        public OnvifCameraService(IOnvifCameraFinder cameraFinder, IRTSPGrabber rtspGrabber,
            IDispatcher dispatcher, bool filterRayfins)
        {
            this.cameraFinder = cameraFinder ?? throw new ArgumentNullException(nameof(cameraFinder));
            this.rtspGrabber = rtspGrabber ?? throw new ArgumentNullException(nameof(rtspGrabber));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.filterRayfins = filterRayfins;

            cameraFinder.CameraFound += CameraFinder_CameraFound;
            cameraFinder.SearchComplete += CameraFinder_SearchComplete;
        }

        public bool? IsConnected
        {
            get { return isConnected; }
            set { Set(ref isConnected, value); }
        }

        private void CameraFinder_CameraFound(object sender, IOnvifCamera e)
        {
            dispatcher.Invoke(() =>
            {
                // Discarded before seenCameras, so a filtered camera is also treated as absent and
                // removed when the search completes.
                if (filterRayfins && e.CameraName.ToLower().Contains("rayfin"))
                    return;

                seenCameras.Add(e);

                lock (Sync)
                {
                    // Cameras are matched by IP address, so a second report for the same address
                    // only adds another entry to seenCameras.
                    if (Cameras.FirstOrDefault(c => c.Camera.IPAddress == e.IPAddress) == null)
                    {
                        Cameras.Add(new OnvifCameraControlVM(e, rtspGrabber));
                    }
                }
            });
        }

        private void CameraFinder_SearchComplete(object sender, EventArgs e)
        {
            dispatcher.Invoke(() =>
            {
                // The loop runs from the end so that removing an item does not move the items
                // still to be checked. For example, with three cameras, removing index 2 leaves
                // indexes 1 and 0 in place.
                for (int i = Cameras.Count - 1; i >= 0; i--)
                {
                    if (seenCameras.FirstOrDefault(c => c.IPAddress == Cameras[i].Camera.IPAddress) == null)
                    {
                        lock (Sync)
                        {
                            Cameras.Remove(Cameras.FirstOrDefault(c => c.Camera.IPAddress == Cameras[i].Camera.IPAddress));
                        }
                    }
                }

                seenCameras.Clear();
            });
        }

        /// <summary>
        /// This lock is static, so every instance of the class shares it.
        /// </summary>
        static readonly object Sync = new object();
    }
}
