using OnvifDiscovery;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.WPF.Shared.EventLogs;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;
using Xunit;

namespace DravaFen.Tests;

[Collection("EventLogService")]
public class OnvifCameraTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public OnvifCameraTests()
    {
        EventLogService.LogFile = Path.Combine(folder, "EventLog.txt");
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task TheFinderNamesEachDiscoveredCameraByMakerAndDecodedModel()
    {
        var device = new DiscoveryDevice { Mfr = "Acme", Model = "Dome%20Cam%205", Address = "127.0.0.1" };
        lock (Discovery.Devices)
        {
            Discovery.Devices.Add(device);
        }

        try
        {
            var finder = new OnvifCameraFinder();
            var found = new TaskCompletionSource<IOnvifCamera>(TaskCreationOptions.RunContinuationsAsynchronously);
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            finder.CameraFound += (_, c) => found.TrySetResult(c);
            finder.SearchComplete += (_, _) => completed.TrySetResult();

            var search = finder.StartAsync();
            var camera = await found.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Stopping cancels the pass, which still reports that the search is complete.
            finder.Stop();
            await search.WaitAsync(TimeSpan.FromSeconds(5));
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal("Acme Dome Cam 5", camera.CameraName);
            Assert.Equal("127.0.0.1", camera.IPAddress);
        }
        finally
        {
            lock (Discovery.Devices)
            {
                Discovery.Devices.Remove(device);
            }
        }
    }

    [Fact]
    public async Task TheRtspAddressCarriesTheLoginAndRayfinsGetTheirFixedStream()
    {
        var grabber = new OnvifCoreRTSPGrabber();
        lock (Onvif.Core.Client.Camera.Devices)
            Onvif.Core.Client.Camera.Devices["127.0.0.1"] = new Onvif.Core.Client.Account("127.0.0.1", "admin", "secret");

        var address = await grabber.GetRTSPUriAsync("admin", "secret", "127.0.0.1");
        Assert.Equal("rtsp://admin:secret@127.0.0.1/", address.ToString());
        // A wrong password gives no address, which the connect command reports as an invalid login.
        Assert.Null(await grabber.GetRTSPUriAsync("admin", "wrong", "127.0.0.1"));

        var onvif = new OnvifCameraControlVM(new OnvifCamera("Acme Dome", "127.0.0.1"), grabber)
        {
            Username = "admin",
            Password = "secret"
        };
        Assert.Equal(address, await onvif.GetRTSPAddress());
        Assert.Equal(address, onvif.RTSPAddress);
        Assert.False(onvif.IsFetchingAddress);

        // A Rayfin is not asked: its stream is always on port 5540, channel ch0.
        var rayfin = new OnvifCameraControlVM(new OnvifCamera("SoldeNia Rayfin #12 v3.1", "127.0.0.1"), grabber);
        Assert.Equal(new Uri("rtsp://127.0.0.1:5540/ch0"), await rayfin.GetRTSPAddress());
        Assert.Null(rayfin.RTSPAddress);

        // A password with an at-sign is escaped, so the address still points at the camera.
        lock (Onvif.Core.Client.Camera.Devices)
            Onvif.Core.Client.Camera.Devices["127.0.0.1"] = new Onvif.Core.Client.Account("127.0.0.1", "admin", "p@ss");
        Assert.Equal("rtsp://admin:p%40ss@127.0.0.1/", (await grabber.GetRTSPUriAsync("admin", "p@ss", "127.0.0.1")).AbsoluteUri);
    }

    [Theory]
    [InlineData("SoldeNia Rayfin #123 v2.1", "SoldeNia Rayfin #123", "123", "2.1")]
    [InlineData("SoldeNia Rayfin: Port #7 v1.0.4", "SoldeNia Rayfin: Port #7", "7", "1.0.4")]
    // A name that does not follow the pattern is kept whole, without serial number or version.
    [InlineData("Acme Dome", "Acme Dome", null, null)]
    public void TheRayfinModelReadsSerialNumberAndVersionFromItsName(string name, string cameraName, string serial, string version)
    {
        var camera = new RayfinCamera(name, "127.0.0.1", false);

        Assert.Equal(cameraName, camera.CameraName);
        Assert.Equal(serial, camera.SerialNumber);
        Assert.Equal(version, camera.Version);
        Assert.False(camera.IsLegacy);
        Assert.True(new RayfinCamera(name, "127.0.0.1", false, true).IsLegacy);
    }
    private sealed class InlineDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func) => func();

        public void Invoke(Action action) => action();
    }

    [Fact]
    public async Task TheFilteredListKeepsMatchingCamerasOncePerAddressAndDropsThoseASearchMisses()
    {
        DiscoveryDevice Device(string model, string address) => new() { Mfr = "SoldeNia", Model = model, Address = address };
        var dome = new DiscoveryDevice { Mfr = "Acme", Model = "Dome", Address = "127.0.0.11" };
        var first = Device("Rayfin%20#1%20v2.0", "127.0.0.12");
        var again = Device("Rayfin%20#1%20v2.1", "127.0.0.12");
        var second = Device("RAYFIN%20#2%20v2.0", "127.0.0.13");
        DiscoveryDevice[] devices = [dome, first, again, second];
        lock (Discovery.Devices)
        {
            Discovery.Devices.AddRange(devices);
        }

        var finder = new OnvifCameraFinder();
        var service = new FilteredOnvifCameraService(finder, new OnvifCoreRTSPGrabber(), new InlineDispatcher(), "rayfin");
        var seen = 0;
        TaskCompletionSource allSeen = null, completed = null;
        var expected = 0;
        finder.CameraFound += (_, _) =>
        {
            if (Interlocked.Increment(ref seen) == expected)
                allSeen.TrySetResult();
        };
        finder.SearchComplete += (_, _) => completed.TrySetResult();

        async Task SearchAsync(int count)
        {
            seen = 0;
            expected = count;
            allSeen = new(TaskCreationOptions.RunContinuationsAsynchronously);
            completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var search = finder.StartAsync();
            await allSeen.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Stopping ends the pass, which reports the search complete.
            finder.Stop();
            await search.WaitAsync(TimeSpan.FromSeconds(5));
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        try
        {
            await SearchAsync(4);
            // The filter is matched without regard to case; a second sighting at one address adds nothing.
            Assert.Equal(["127.0.0.12", "127.0.0.13"], service.Cameras.Select(c => c.Camera.IPAddress));
            Assert.Equal("SoldeNia Rayfin #1 v2.0", service.Cameras[0].Camera.CameraName);

            lock (Discovery.Devices)
            {
                Discovery.Devices.Remove(second);
            }
            await SearchAsync(3);
            Assert.Equal("127.0.0.12", Assert.Single(service.Cameras).Camera.IPAddress);
        }
        finally
        {
            finder.Stop();
            lock (Discovery.Devices)
            {
                foreach (var device in devices)
                    Discovery.Devices.Remove(device);
            }
        }
    }
}
