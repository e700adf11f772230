/*
 * Runs ONVIF network discovery in rounds and raises CameraFound for each device that answers,
 * naming it from manufacturer and model. Each finished round raises SearchComplete and starts
 * another, so searching goes on until Stop cancels the shared token. StartAsync calls Stop first,
 * so a new search replaces any running one.
 */
using OnvifDiscovery;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.WPF.Shared.EventLogs;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class OnvifCameraFinder : IOnvifCameraFinder
    {
        private const int TickTime = 10;
        private readonly Discovery discovery = new Discovery();
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private CancellationToken cancellationToken;

        public event EventHandler<IOnvifCamera>? CameraFound;
        public event EventHandler? SearchComplete;

        public void Start() => _ = StartAsync();

        public async Task StartAsync()
        {
            Console.WriteLine("Starting ONVIF camera discovery...");

            // Cancelling first ends any earlier loop before this call takes the token of the
            // current source.
            Stop();

            cancellationToken = cancellationTokenSource.Token;

            try
            {
                await foreach (var device in discovery.DiscoverAsync(TickTime, cancellationToken))
                {
                    if (device == null)
                        continue;

                    // Model text may carry "%20" for spaces, so "Model%20A" becomes "Model A".
                    var name = $"{device.Mfr} {device.Model.Replace("%20", " ")}";

                    CameraFound?.Invoke(this, new OnvifCamera(name, device.Address));
                }

                SearchComplete?.Invoke(this, EventArgs.Empty);

                _ = StartAsync();
            }
            catch (OperationCanceledException)
            {
                SearchComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                SearchComplete?.Invoke(this, EventArgs.Empty);
                
                // Other failures end the loop after a warning with event id 1 is logged; no
                // further round starts.
                EventLogService.WriteEntry(nameof(OnvifCameraFinder), e.ToString(), EventLogEntryType.Warning, 1);
            }
        }

        public void Stop()
        {
            cancellationTokenSource.Cancel();

            // A source that has been cancelled cannot be reset, so a new one is created and the
            // next StartAsync gets an uncancelled token.
            if (!cancellationTokenSource.TryReset())
            {
                cancellationTokenSource = new CancellationTokenSource();
            }
        }
    }
}
