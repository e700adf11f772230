/*
 * Keeps an observable list of cameras reported by a zero-configuration detector, scanning once at
 * construction and again every 30 seconds. Each scan first drops listed cameras whose address is
 * absent from the detector's result and that also fail a TCP connect on port 8888. It then tests
 * addresses seen for the first time with the same connect. Cameras that answer are added to
 * Cameras through the dispatcher, and the rest go into a rejects list so later scans skip them.
 * Scans run on thread-pool tasks, which is why list changes are marshalled.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.Rayfin
{
    public class RayfinZeroConfDetectionService
    {
        private readonly IZeroConfDetector detector;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Holds cameras that failed the connect test. It is never cleared here, so an address that
        /// fails once is skipped by every later scan.
        /// </summary>
        private List<CameraInfo> rejects = new List<CameraInfo>();

        public ObservableCollection<CameraInfo> Cameras { get; } = new ObservableCollection<CameraInfo>();

        public RayfinZeroConfDetectionService(IZeroConfDetector detector, IDispatcher dispatcher)
        {
            if (detector == null)
            {
                throw new ArgumentNullException("ZeroConf detector cannot be null");
            }

            this.detector = detector;
            this.dispatcher = dispatcher;

            // send a scan immediately
            var timer = new System.Timers.Timer { Interval = TimeSpan.FromSeconds(30).TotalMilliseconds };
            // Each tick starts a scan on the thread pool. The first tick comes only after 30
            // seconds.
            timer.Elapsed += (s, e) => Task.Run(FindEthernetCameras);
            timer.Start();
            Task.Run(FindEthernetCameras);
        }

        private async void FindEthernetCameras()
        {
            var cameras = await detector.GetCamerasAsync();

            // Remove unplugged cameras
            foreach (var camera in Cameras.Where(c => !cameras.Where(a => a.TCPAddress != null).Select(a => a.TCPAddress.Address).Any(a => a.Equals(c.TCPAddress.Address))).ToList())
            {
                // RemoveCamera tests the address again and removes the camera only if the connect
                // fails, so a camera missing from one detector result but still reachable stays
                // listed.
                await RemoveCamera(camera);
            }

            // Test new ones
            var newCams = cameras.Where(c =>
                c.TCPAddress != null &&
                !Cameras.ToList().Any(x => x.TCPAddress.Address.ToString() == c.TCPAddress.Address.ToString()) &&
                !rejects.ToList().Any(x => x.TCPAddress.Address.ToString() == c.TCPAddress.Address.ToString()));

            // newCams is a lazy query that compares addresses as strings and skips cameras without
            // a TCPAddress. It is re-evaluated against the current Cameras and rejects at both Any
            // and ToList.
            if (newCams == null || !newCams.Any())
                return;

            foreach (var camera in newCams.ToList())
            {
                var client = new SubCTCPClient();
                var isConnectable = await IsConnectable(camera.TCPAddress.Address);
                if (isConnectable == false)
                {
                    rejects.Add(camera);
                    continue;
                }

                // The add goes through the dispatcher because this method runs on a pool thread.
                dispatcher.Invoke(() => Cameras.Add(camera));
            }
        }

        /// <summary>
        /// Reports whether a TCP connect to port 8888 at the address succeeds, disconnecting right
        /// after. The inner task writes result, and it is read only after that task completes.
        /// </summary>
        private async Task<bool> IsConnectable(IPAddress address)
        {
            bool result = false;
            await Task.Run(async () =>
            {
                var tcp = new SubCTCPClient();
                result = await tcp.ConnectAsync(new EthernetAddress(address, 8888, ""));
                await tcp.DisconnectAsync();
            });
            return result;
        }
        private async Task RemoveCamera(CameraInfo camera)
        {
            if (!(await IsConnectable(camera.TCPAddress.Address)))
            {
                dispatcher.Invoke(() =>
                {
                    // Any exception from the removal is swallowed.
                    try
                    {
                        Cameras.Remove(camera);
                    }
                    catch { }
                });
            }
        }

    }
}
