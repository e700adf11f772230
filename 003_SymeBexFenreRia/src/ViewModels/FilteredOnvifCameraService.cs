/*
 * Keeps an observable list of view models for ONVIF cameras whose names match a regex filter. Each
 * CameraFound is marshalled through the dispatcher, recorded in seenCameras and, if no view model
 * has its IP address yet, wrapped in an OnvifCameraControlVM with the shared RTSP grabber. On
 * SearchComplete, also on the dispatcher, view models whose address was not seen during that
 * search are removed and the seen list is cleared, so each search replaces the previous one's
 * results.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.ViewModels
{
    public class FilteredOnvifCameraService : ObservableObject
    {
        private readonly IDispatcher dispatcher;
        private readonly string filter;
        private readonly IRTSPGrabber rtspGrabber;
        /// <summary>
        /// Cameras reported during the current search; it may hold one address more than once and
        /// is cleared after each removal pass.
        /// </summary>
        private readonly IList<IOnvifCamera> seenCameras = new List<IOnvifCamera>();
        private bool? isConnected = false;

        public FilteredOnvifCameraService(IOnvifCameraFinder cameraFinder, IRTSPGrabber rtspGrabber, IDispatcher dispatcher, string? filter)
        {
            cameraFinder.CameraFound += CameraFinder_CameraFound;
            cameraFinder.SearchComplete += CameraFinder_SearchComplete;
            this.rtspGrabber = rtspGrabber;
            this.dispatcher = dispatcher;
            this.filter = filter;
        }

        public ObservableCollection<OnvifCameraControlVM> Cameras { get; } = [];
        public bool? IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                Set(nameof(IsConnected), ref isConnected, value);
            }
        }

        private void CameraFinder_CameraFound(object? sender, IOnvifCamera e)
        {
            dispatcher.Invoke(() =>
            {
                // The filter is a regular expression matched anywhere in the name, ignoring case.
                if (!Regex.IsMatch(e.CameraName, filter, RegexOptions.IgnoreCase))
                {
                    return;
                }
                seenCameras.Add(e);
                lock (Sync)
                {
                    // Deduplicates by IP address, so a camera reported twice gets one view model.
                    if (Cameras.FirstOrDefault(c => c.Camera.IPAddress == e.IPAddress) == null)
                    {
                        Cameras.Add(new OnvifCameraControlVM(e, rtspGrabber));
                    }
                }
            });
        }

        private void CameraFinder_SearchComplete(object? sender, EventArgs e)
        {
            dispatcher.Invoke(RemoveMissingCameras);
        }
        /// <summary>
        /// Static, so this lock is shared by every instance.
        /// </summary>
        private static readonly object Sync = new();
        private void RemoveMissingCameras()
        {
            // Walks backwards so a removal never shifts an index still to be visited; with A, B
            // and C listed and only A and C seen, i=1 removes B and i=0 then checks A.
            for (var i = Cameras.Count - 1; i >= 0; i--)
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
        }
    }
}
