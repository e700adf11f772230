/*
 * Polls a set of video sources every five seconds and keeps the Cameras collection in step. A
 * source that reports video gets a DetectedVideoVM with its own started preview, or has the Format
 * of its existing camera refreshed. A source that does not report video has its camera's preview
 * stopped and the camera removed. Changes to Cameras are made through the dispatcher. Start
 * creates a DispatcherTimer, so it needs a thread with a WPF dispatcher.
 */
using Emdalo;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Logging;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SymeBex.FenreRia.Services
{
    public class InputDetectionService : IInputDetector
    {
        private readonly IDispatcher dispatcher;

        /// <summary>
        /// Keyed by device name; the same key is stored as a camera's VideoDevice and used to match
        /// cameras to sources.
        /// </summary>
        private readonly ConcurrentDictionary<string, FenreRiaSource> devices = new ConcurrentDictionary<string, FenreRiaSource>();

        public ObservableCollection<string> AudioDevices { get; } = new ObservableCollection<string>();
        public ObservableCollection<DetectedVideoVM> Cameras { get; } = new ObservableCollection<DetectedVideoVM>();

        public InputDetectionService(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// The first scan happens one interval (five seconds) after Start, not immediately.
        /// </summary>
        public async Task Start()
        {
            DispatcherTimer timer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        /// <summary>
        /// Does nothing when no camera has the given device name.
        /// </summary>
        private async Task RemoveCameraAsync(string deviceName)
        {
            DetectedVideoVM camera = Cameras.FirstOrDefault(c => c.VideoDevice == deviceName);
            if (camera != null)
            {
                await camera.StopPreviewAsync();
                _ = Cameras.Remove(camera);
            }
        }

        private async Task SearchInputsAsync()
        {
            // ToList takes a snapshot, so the dictionary can change during the awaits below
            // without disturbing the loop.
            foreach (KeyValuePair<string, FenreRiaSource> item in devices.ToList())
            {
                bool hasVideo = false;
                // Any exception from HasVideoAsync counts as no video, which leads to the camera
                // being removed.
                try
                {
                    hasVideo = await item.Value.HasVideoAsync().ConfigureAwait(false);
                }
                catch
                {
                }

                if (hasVideo)
                {
                    // The task returned through the dispatcher is awaited, so sources are handled
                    // one after another.
                    await dispatcher.Invoke(() => UpdateCameraAsync(item.Value, item.Key));
                }
                else
                {
                    await dispatcher.Invoke(() => RemoveCameraAsync(item.Key));
                }
            }
        }

        private async void Timer_Tick(object sender, EventArgs e)
        {
            await SearchInputsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Creates and starts a camera only when none exists for the device name; in both cases
        /// Format is updated afterwards if the reported format differs.
        /// </summary>
        private async Task UpdateCameraAsync(FenreRiaSource device, string deviceName)
        {
            string format = device.GetFormat().ToFriendlyFormat();
            string name = device.GetInput();

            if (!Cameras.Any(c => c.VideoDevice == deviceName))
            {
                SoldeNiaPreview preview = new SoldeNiaPreview();
                _ = preview.PropsSet("wpf_preview", "true");

                DetectedVideoVM createdCamera = new DetectedVideoVM(deviceName, name, format, device, dispatcher, preview);
                Cameras.Add(createdCamera);

                await createdCamera.StartPreviewAsync().ConfigureAwait(false);
            }

            DetectedVideoVM currentCamera = Cameras.First(c => c.VideoDevice == deviceName);
            if (currentCamera.Format != format)
            {
                currentCamera.Format = format;
            }
        }
    }
}
