/*
 * Keeps one observable camera list built from two discovery sources: ONVIF search hits whose name
 * contains "Rayfin", and zero-configuration detections, which are relabelled as legacy entries. An
 * ONVIF hit is ignored while the device reports that it is updating. Otherwise the hit either
 * rechecks a known camera's connectability, or checks firmware age and reachability for a new
 * camera, which is then added on the dispatcher. Each hit is logged for the current search round.
 * When the search completes, cameras that were neither seen nor answering pings are dropped and
 * the log is cleared. Every change rebuilds Cameras from both lists under the shared Sync lock.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using DravaFen.Features.Rayfin;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Net;
using System.Net.NetworkInformation;

namespace SymeBex.FenreRia.ViewModels
{
    public class RayfinDetectionService : ObservableObject
    {
        /// <summary>
        /// Written from finder callbacks and from inside dispatcher.Invoke, so every read and write
        /// of this list takes Sync.
        /// </summary>
        private readonly List<RayfinCameraControlVM> onvifCameras = [];
        /// <summary>
        /// The bound union of onvifCameras and zeroConfCameras. Only CombineCameras changes it.
        /// </summary>
        public ObservableCollection<RayfinCameraControlVM> Cameras { get; } = [];
        public RayfinDetectionService(IOnvifCameraFinder cameraFinder, IRTSPGrabber rtspGrabber,
            IDispatcher dispatcher, RayfinRomService romService,
            RayfinZeroConfDetectionService zcDetector, RayfinRentalAssets rentalAssets)
        {
            // Each lambda drops the Task its handler returns, so hits are handled concurrently and
            // nothing waits for one hit to finish before the next starts.
            cameraFinder.CameraFound += (s, e) => CameraFinder_CameraFound(s, e);
            cameraFinder.SearchComplete += (s, e) => CameraFinder_SearchComplete(s, e);
            // Any kind of change in the detector's collection triggers a full rebuild of
            // zeroConfCameras; the details in e are not used.
            zcDetector.Cameras.CollectionChanged += (_, e) => ZCDetector_CamerasCollectionChanged(e);
            this.cameraFinder = cameraFinder;
            this.rtspGrabber = rtspGrabber;
            this.dispatcher = dispatcher;
            this.romService = romService;
            this.zcDetector = zcDetector;
            this.rentalAssets = rentalAssets;
        }

        private bool? isConnected = false;
        public bool? IsConnected
        {
            get => isConnected;
            set => Set(nameof(IsConnected), ref isConnected, value);
        }

        /// <summary>
        /// Static, so every instance of this service shares one lock.
        /// </summary>
        private static readonly Object Sync = new();

        /// <summary>
        /// Hits received during the current search round, duplicates included. SearchComplete reads
        /// it to decide which cameras were seen and then clears it.
        /// </summary>
        private readonly IList<IOnvifCamera> seenCameras = [];
        private async Task CameraFinder_CameraFound(object? sender, IOnvifCamera e)
        {
            // The name match is case-sensitive, and a hit whose address does not parse as an IP is
            // dropped.
            if (!e.CameraName.Contains("Rayfin")) return;
            if (!IPAddress.TryParse(e.IPAddress, out System.Net.IPAddress? ip)) return;

            // A camera that is mid-update is not recorded as seen. If it then also fails
            // IsPingable when the search completes, it is removed.
            if (await IsUpdating(e.IPAddress)) return;

            RayfinCameraControlVM? curCamera;
            // The lookup and the seen-marking share one lock, so SearchComplete never sees a known
            // camera that was found but not yet logged.
            lock (Sync)
            {
                curCamera = onvifCameras.FirstOrDefault(c => c.Camera.IPAddress == e.IPAddress);
                if (curCamera != null)
                    seenCameras.Add(e);
            }

            if (curCamera != null)
            {
                // Only a camera currently marked unconnectable is rechecked. Once the flag is
                // true, later hits leave it alone.
                if (!curCamera.Camera.IsConnectable)
                    curCamera.Camera.IsConnectable = await CheckIsConnectable(curCamera.Camera);

                return;
            }

            string name = e.CameraName;
            string ipAddress = e.IPAddress;
            // New camera: firmware age is compared with the ROM version the rom service reports,
            // and connectability is checked before the camera is published.
            bool isOutOfDate = await RayfinUpdateService.IsCameraOutOfDateAsync(ip, romService.CurrentRomVersion());
            RayfinCamera camera = new (name, ipAddress, isOutOfDate);
            camera.IsConnectable = await CheckIsConnectable(camera);
            // The camera is marked seen only after the slow checks finish. It is not yet in
            // onvifCameras, so a SearchComplete running in between has nothing of it to remove.
            lock (Sync)
                seenCameras.Add(e);

            dispatcher.Invoke(() =>
            {
                lock (Sync)
                {
                    onvifCameras.Add(new(camera, rtspGrabber));
                    CombineCameras();
                }
            });
        }

        private async Task CameraFinder_SearchComplete(object? sender, EventArgs e)
        {
            List<RayfinCameraControlVM> snapshot;
            // Iterates over a copy so that pings can be awaited outside the lock while other
            // handlers change onvifCameras.
            lock (Sync)
                snapshot = onvifCameras.ToList();

            foreach (RayfinCameraControlVM camera in snapshot)
            {
                bool seen;
                lock (Sync)
                    seen = seenCameras.FirstOrDefault(c => c?.IPAddress == camera.Camera.IPAddress) != null;

                // A camera is removed only if it was missed this round and also fails IsPingable,
                // which includes the HTTP check. Either signal alone keeps it.
                if (!seen && !await IsPingable(camera.Camera.IPAddress))
                {
                    lock (Sync)
                        onvifCameras.Remove(onvifCameras.FirstOrDefault(c => c.Camera.IPAddress == camera.Camera.IPAddress));
                }
            }

            // The list is rebuilt after all removals, and the seen log is then emptied so the next
            // round starts fresh.
            CombineCameras();
            lock (Sync)
                seenCameras.Clear();
        }

        /// <summary>
        /// In rental-only mode, the licence lookup by camera name also stores IsRentalAsset. An
        /// unlicensed camera is reported unconnectable without any network traffic, because
        /// &amp;&amp; short-circuits.
        /// </summary>
        private async Task<bool> CheckIsConnectable(RayfinCamera camera)
        {
            if (DravaFen.Services.SKUService.AllowOnlyRentalAssets)
            {
                camera.IsRentalAsset = rentalAssets.IsRayfinLicensed(camera.CameraName);
                return camera.IsRentalAsset && await IsPingable(camera.IPAddress);
            }

            return await IsPingable(camera.IPAddress);
        }

        private void CombineCameras()
        {
            dispatcher.Invoke(() =>
            {
                lock (Sync)
                {
                    Cameras.Clear();
                    // Zero-conf entries are first reduced to the first entry per IP address. ONVIF
                    // entries come first in the resulting order.
                    Cameras.AddRange(onvifCameras.Union(zeroConfCameras.DistinctBy(c => c.Camera.IPAddress)));
                    RaisePropertyChanged(nameof(Cameras));
                }
            });
        }

        private async Task<bool> IsPingable(string ipAddress)
        {
            if (!IPAddress.TryParse(ipAddress, out System.Net.IPAddress? ip)) return false;

            // ICMP retries with doubling timeouts of 250, 500, 1000, 2000 and 4000 ms. That is at
            // most five attempts and about 7.75 s before giving up.
            int timeout = 250;
            Ping ping = new();
            bool pingSuccess = false;
            while (timeout <= 4000)
            {
                PingReply reply = await ping.SendPingAsync(ip, timeout);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    pingSuccess = true;
                    break;
                }

                timeout *= 2;
            }

            if (!pingSuccess) return false;

            try
            {
                // After ICMP succeeds, the device must also answer its HTTP ping endpoint within
                // 15 s with text starting with lowercase 'p'. Any exception counts as unreachable.
                string? value = await RestHelper.RestGetAsync<string?>(ip, "/device/ping", 15_000);

                return !string.IsNullOrEmpty(value) && value.StartsWith('p');
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> IsUpdating(string ipAddress)
        {
            // Any failure, including a failed ping or a request exception, yields false. An
            // unreachable camera is therefore treated as not updating and goes through normal
            // handling.
            if (!IPAddress.TryParse(ipAddress, out System.Net.IPAddress? ip)) return false;

            try
            {
                PingReply reply = await new Ping().SendPingAsync(ip, 1000);
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success) return false;

                return await RestHelper.RestGetAsync<bool>(ip, "/device/isupdating", 10_000);
            }
            catch (Exception)
            {
            }

            return false;
        }

        private List<RayfinCameraControlVM> zeroConfCameras = [];
        private readonly IOnvifCameraFinder cameraFinder;
        private readonly RayfinRomService romService;
        private readonly IRTSPGrabber rtspGrabber;
        private readonly IDispatcher dispatcher;
        private readonly RayfinZeroConfDetectionService zcDetector;
        private readonly RayfinRentalAssets rentalAssets;

        private void ZCDetector_CamerasCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Builds new view models for the whole detector list on every change. For example, an
            // empty nickname, name R1 and version 3 give "Legacy R1 v3".
            zeroConfCameras = zcDetector.Cameras.Select(c =>
            {
                string name =
                    $"Legacy {(string.IsNullOrEmpty(c.Nickname) ? c.Name : c.Nickname)} v{c.Version}";
                // These entries skip IsUpdating and CheckIsConnectable, unlike ONVIF hits.
                RayfinCamera camera = new(name, c.TCPAddress.Address.ToString(), false, true);
                return new RayfinCameraControlVM(camera, rtspGrabber);
            }).ToList();

            CombineCameras();
        }
    }
}
