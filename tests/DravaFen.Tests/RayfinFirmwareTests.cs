using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using DravaFen.Features.Rayfin;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.EventLogs;
using Stubs.RayfinCamera;
using Xunit;

namespace DravaFen.Tests
{
    /// <summary>
    /// Firmware check and the camera's own stills and files, against the camera stand-in on
    /// 127.0.0.1:8080.
    /// </summary>
    [Collection("Rayfin camera")]
    public class RayfinFirmwareTests : IDisposable
    {
        private readonly RayfinCameraServer camera = new();
        private readonly RestHelper restHelper = new(new RayfinIPService { IPAddress = "127.0.0.1" });
        private readonly string logFolder = Directory.CreateTempSubdirectory("rayfin").FullName;

        public RayfinFirmwareTests()
        {
            // EventLogService.LogFile is static, so it is pointed at this test's folder, which
            // Dispose deletes.
            EventLogService.LogFile = Path.Combine(logFolder, "EventLog.txt");
        }

        public void Dispose()
        {
            camera.Dispose();
            Directory.Delete(logFolder, true);
        }

        /// <summary>
        /// The camera answers with JSON, so the version string is sent JSON-quoted.
        /// </summary>
        private static string Version(int major, int minor) =>
            JsonSerializer.Serialize(new SoldeNiaVersion(major, minor, 0, DeploymentEnvironments.In_Field).ToString());

        [Fact]
        public async Task CameraWithAnOlderRomIsOutOfDate()
        {
            var package = new SoldeNiaVersion(4, 9, 0, DeploymentEnvironments.In_Field);
            // The app version stays older than the package throughout; only the ROM version
            // changes the answer.
            camera.Values["app/version"] = Version(4, 5);
            camera.Values["device/romversion"] = Version(4, 5);

            Assert.True(await RayfinUpdateService.IsCameraOutOfDateAsync("127.0.0.1", package));

            camera.Values["device/romversion"] = Version(4, 9);
            Assert.False(await RayfinUpdateService.IsCameraOutOfDateAsync("127.0.0.1", package));
        }

        [Fact]
        public async Task DevelopmentBuildsAreOutOfDateAndNoPackageOrAddressNeverIs()
        {
            // A development app build is out of date even with a ROM newer than the package.
            camera.Values["app/version"] = "\"DEVELOPMENT VERSION\"";
            camera.Values["device/romversion"] = Version(9, 9);

            Assert.True(await RayfinUpdateService.IsCameraOutOfDateAsync("127.0.0.1", new SoldeNiaVersion(4, 9, 0, DeploymentEnvironments.In_Field)));
            // A 0.0.0 package and an address that cannot be used both give false, not an
            // exception.
            Assert.False(await RayfinUpdateService.IsCameraOutOfDateAsync("127.0.0.1", new SoldeNiaVersion(0, 0, 0, 0)));
            Assert.False(await RayfinUpdateService.IsCameraOutOfDateAsync("not an address", new SoldeNiaVersion(4, 9, 0, DeploymentEnvironments.In_Field)));
        }

        [Fact]
        public async Task StillTakenOnTheCameraIsListedAndDownloaded()
        {
            // Only JPEG start and end markers and no EXIF block, so hasExif must be false.
            camera.Picture = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            var systemInfo = new SystemInfoVM();
            await systemInfo.ApplyStateAsync(new RayfinState(new Dictionary<string, string> { ["app.Version"] = "4.5.0" }), true);
            var stills = new RayfinInternalStillService(restHelper, null, systemInfo);

            var (stream, hasExif) = await stills.TakePictureAsync();

            // The internal still is kept as a single file on the camera, and the stream returned
            // must match that file byte for byte.
            var listed = Assert.Single(await restHelper.RestGetAsync<List<string>>("files/list"));
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            Assert.Equal(camera.Files[listed], copy.ToArray());
            Assert.False(hasExif);
        }

        [Fact]
        public async Task StillSentToThisComputerIsThePictureOrEmptyWithoutACamera()
        {
            camera.Picture = new byte[] { 0xFF, 0xD8, 7, 0xFF, 0xD9 };

            var (stream, hasExif) = await new RayfinStillService(restHelper, null, new SystemInfoVM()).TakePictureAsync();
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            Assert.Equal(camera.Picture, copy.ToArray());
            Assert.False(hasExif);

            // A RestHelper with no address yields an empty stream instead of failing.
            var (none, _) = await new RayfinStillService(new RestHelper(new RayfinIPService()), null, new SystemInfoVM()).TakePictureAsync();
            Assert.Equal(0, none.Length);
        }
    }
}
