/*
 * Collects the sources a client can capture from and the streaming settings it can use, returning
 * them as one ClientIO. Inputs are the input configurations, ONVIF cameras and windows (both read
 * through the dispatcher), and Rayfin cameras. Outputs are the encoders per transmission type, the
 * video servers, and the rates, resolutions and frame rates of the first stream configuration.
 */
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Models;
using SoldeNia.Nexus;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Shared.Dispatch;
using DravaFen.Features.Output;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.ClientIO;

public class ClientIOService
{
    private readonly OnvifCameraService cameraFinder;
    private readonly IDispatcher dispatcher;
    private readonly InputConfigurationService inputConfigurationService;
    private readonly RayfinDetectionService rayfinDetectionService;
    private readonly IEnumerable<ServerId> servers;
    private readonly IEnumerable<IOutputStreamer> streamers;
    private readonly IStreamConfiguration[] streamingVMs;
    private readonly IWindowGrabber windowGrabber;

    public ClientIOService(
        InputConfigurationService inputConfigurationService,
        OnvifCameraService cameraFinder,
        IWindowGrabber windowGrabber,
        IDispatcher dispatcher,
        IStreamConfiguration[] streamingVMs,
        IEnumerable<IOutputStreamer> streamers,
        IEnumerable<ServerId> videoServers,
        RayfinDetectionService rayfinDetectionService)
    {
        this.inputConfigurationService = inputConfigurationService;
        this.cameraFinder = cameraFinder;
        this.windowGrabber = windowGrabber;
        this.dispatcher = dispatcher;
        this.streamingVMs = streamingVMs;
        this.streamers = streamers;
        servers = videoServers;
        this.rayfinDetectionService = rayfinDetectionService;
    }

    public async Task<SoldeNia.Core.Features.Client.ClientIO> GetClientIOAsync()
    {
        // Keyed by transmission type; Add throws ArgumentException if two streamers report the
        // same TransmissionType.
        var encoders = new Dictionary<TransmissionTypes, IEnumerable<string>>();
        foreach (var s in streamers) encoders.Add(s.TransmissionType, s.Encoders);
        // Only the first configuration is used, and First throws InvalidOperationException when
        // the array is empty.
        var streamingVM = streamingVMs.First();
        // ToArray snapshots the camera list inside this dispatcher call, so it is read on the
        // dispatcher.
        var ipCameras = dispatcher.Invoke(() =>
        {
            var ipCameras = cameraFinder.Cameras.Select(i =>
                new IPCameraDescription(i.Camera.CameraName, i.Camera.IPAddress)).ToArray();
            return ipCameras;
        });
        // The async lambda makes Invoke return a task, which is awaited here. The Select stays
        // deferred, so WindowDescription objects are built only when the result is enumerated.
        var windows = await dispatcher.Invoke(async () =>
        {
            // Each window's Value becomes the first argument and its Key, turned into a string,
            // the second.
            var windows = (await windowGrabber.GetWindowsAsync()).Select(w => new WindowDescription(w.Value, w.Key.ToString()));
            return windows;
        });

        // ToArray snapshots the Rayfin cameras outside the dispatcher; the projection after it is
        // deferred.
        var rayfinCameras = rayfinDetectionService.Cameras.ToArray().Select(c => new IPCameraDescription(c.Camera.CameraName, c.Camera.IPAddress));

        var inputOpts = new InputOptions(inputConfigurationService.Configurations, ipCameras, windows, rayfinCameras);
        var outputOpts = new OutputOptions(encoders, servers, streamingVM.BitRates, streamingVM.Resolutions,
            streamingVM.FrameRates);
        return new SoldeNia.Core.Features.Client.ClientIO(inputOpts, outputOpts);
    }
}
