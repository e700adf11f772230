using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DravaFen.Features.Rayfin;
using MPLATFORMLib;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using Stubs.RayfinCamera;
using SymeBex.Enums;
using SymeBex.FenreRia.Interfaces;
using Xunit;

namespace DravaFen.Tests
{
    /// <summary>
    /// The program's Rayfin services, joined as ViewModelLocator joins them (one RayfinIPService and
    /// one RestHelper per channel), against the camera stand-in on 127.0.0.1:8080 (the port is
    /// fixed in RestHelper).
    /// </summary>
    [Collection("Rayfin camera")]
    public class RayfinTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class anew for every test, so each test has its own server and
        /// disposes it in Dispose.
        /// </summary>
        private readonly RayfinCameraServer camera = new();
        /// <summary>
        /// Tests that need no camera at all build a separate RayfinIPService with no IPAddress
        /// instead of using this one.
        /// </summary>
        private readonly RayfinIPService ipService = new() { IPAddress = "127.0.0.1" };
        private readonly RestHelper restHelper;
        private readonly string logFolder = Directory.CreateTempSubdirectory("rayfin").FullName;

        public RayfinTests()
        {
            // EventLogService.LogFile is static, so it is pointed at this test's folder before any
            // service can log; Dispose removes the folder recursively together with the log.
            EventLogService.LogFile = Path.Combine(logFolder, "EventLog.txt");
            // Set here rather than at the field, because a field initializer cannot refer to the
            // instance field ipService.
            restHelper = new RestHelper(ipService);
        }

        public void Dispose()
        {
            camera.Dispose();
            Directory.Delete(logFolder, true);
        }

        /// <summary>
        /// Runs dispatched work synchronously on the caller's thread, so a view model's dispatched
        /// updates are applied before the test's next line runs.
        /// </summary>
        private class InlineDispatcher : IDispatcher
        {
            public T Invoke<T>(Func<T> func) => func();

            public void Invoke(Action action) => action();
        }

        [Fact]
        public async Task CameraStateIsReadIntoTheSystemInfo()
        {
            // State keys use the dotted section.Name form and hold strings; RayfinState converts
            // them on read.
            camera.State["device.SerialNumber"] = "RF-0042";
            camera.State["app.Version"] = "4.9.0.12";
            camera.State["device.CPUTemperature"] = "415";
            camera.State["device.TotalStorage"] = "118.5";
            var systemInfo = new SystemInfoVM();

            // After this successful request the helper reports IsConnected, and "118.5" is
            // expected to arrive in TotalDiskSpaceGB as the double 118.5.
            var state = new RayfinState(await restHelper.RestGetAsync<Dictionary<string, string>>("/state/full"));
            await systemInfo.ApplyStateAsync(state, true);

            Assert.True(restHelper.IsConnected);
            Assert.Equal("RF-0042", systemInfo.SerialNumber);
            Assert.Equal("4.9.0.12", systemInfo.Version);
            Assert.Equal(118.5, systemInfo.TotalDiskSpaceGB);
        }

        [Fact]
        public void StateValuesConvertOnlyWhenTheyFit()
        {
            // TryGetValue gives true and the converted value only when the key exists, its value
            // is not null and the text parses as the requested type. Otherwise it gives false and
            // the type's default, e.g. "many" as int gives false and 0.
            var state = new RayfinState(new Dictionary<string, string>
            {
                ["lens.ZoomLevel"] = "2.5",
                ["focus.IsAutoFocus"] = "True",
                ["iso.ISOValue"] = "many",
                ["lens.LensType"] = null,
            });

            Assert.True(state.TryGetValue("lens.ZoomLevel", out float zoom));
            Assert.Equal(2.5f, zoom);
            // "True" parses as a bool, so both the result and the value must be true.
            Assert.True(state.TryGetValue("focus.IsAutoFocus", out bool isAuto) && isAuto);
            Assert.False(state.TryGetValue("iso.ISOValue", out int iso));
            Assert.Equal(0, iso);
            Assert.False(state.TryGetValue("lens.LensType", out string lensType));
            Assert.Null(lensType);
            Assert.False(state.TryGetValue("missing.Key", out string _));
            // A state built from a null dictionary answers false rather than throwing.
            Assert.False(new RayfinState(null).TryGetValue("lens.ZoomLevel", out float _));
        }

        [Fact]
        public async Task FileTemplateSentToTheCameraIsReadBackByAnotherService()
        {
            // The setter returns true when the camera accepts the template, and the camera stores
            // it as a JSON string.
            Assert.True(await new RayfinFileService(restHelper).SetStillDirectoryTemplate("${YYYY}/stills"));
            // The camera is sent the placeholders without their dollar signs.
            Assert.Equal("\"{YYYY}/stills\"", camera.Values["still/directorytemplate"]);

            // A fresh service has no cached value, so StillDirectory can only come from
            // LoadSettings reading "{YYYY}/stills" and restoring the ${ form.
            var reloaded = new RayfinFileService(restHelper);
            await reloaded.LoadSettings();

            Assert.Equal("${YYYY}/stills", reloaded.StillDirectory);
        }

        [Fact]
        public async Task RecordingTemplatesAreNotChangedWhileTheCameraRecords()
        {
            var files = new RayfinFileService(restHelper);

            // While the camera answers true, the setter returns false and sends nothing, so the
            // template key never appears.
            camera.Values["recording/isrecording"] = "true";
            Assert.False(await files.SetRecordingFilenameTemplate("{HH}{mm}"));
            Assert.False(camera.Values.ContainsKey("recording/filenametemplate"));

            // A reply that is not a bool counts as unknown and does not block the change.
            camera.Values["recording/isrecording"] = "\"perhaps\"";
            Assert.True(await files.SetRecordingFilenameTemplate("{HH}{mm}"));
            // The accepted template is stored JSON-quoted, with no dollar signs because none were
            // given.
            Assert.Equal("\"{HH}{mm}\"", camera.Values["recording/filenametemplate"]);
        }

        [Fact]
        public async Task RefreshIsRequiredOnlyWhenTheCameraTemplatesDiffer()
        {
            // Values hold raw JSON replies, hence the quoted strings.
            camera.Values["still/directorytemplate"] = "\"{YYYY}\"";
            camera.Values["still/filenametemplate"] = "\"img\"";
            camera.Values["recording/directorytemplate"] = "\"rec\"";
            camera.Values["recording/filenametemplate"] = "\"{HH}\"";
            var files = new RayfinFileService(restHelper);
            await files.LoadSettings();
            // The state spells the recording filename "${HH}" while the camera holds "{HH}"; no
            // refresh is required, so the comparison treats both spellings as equal.
            var state = new Dictionary<string, string>
            {
                ["still.DirectoryTemplate"] = "{YYYY}",
                ["still.FilenameTemplate"] = "img",
                ["recording.DirectoryTemplate"] = "rec",
                ["recording.FilenameTemplate"] = "${HH}",
            };

            await files.ApplyStateAsync(new RayfinState(state));
            Assert.False(files.IsRefreshRequired);

            // Only this entry now differs from the loaded "img", and that alone makes a refresh
            // required.
            state["still.FilenameTemplate"] = "other";
            await files.ApplyStateAsync(new RayfinState(state));
            Assert.True(files.IsRefreshRequired);
        }

        [Fact]
        public async Task CameraClockIsSetAndReportedBack()
        {
            var timeService = new RayfinTimeService(restHelper);
            var reported = new List<DateTime>();
            timeService.SystemDateTimeChanged += (_, t) => reported.Add(t);
            // A fixed UTC instant far from the current clock, so a set that did not take effect
            // would fall outside both ranges.
            var target = new DateTimeOffset(2031, 5, 6, 7, 8, 9, TimeSpan.Zero);

            // SetTime takes Unix milliseconds.
            await timeService.SetTime(target.ToUnixTimeMilliseconds());

            // Exactly one SystemDateTimeChanged is raised, carrying local time. The 5-second
            // windows allow for the clock running on between the set and the checks.
            var shown = Assert.Single(reported);
            Assert.InRange(shown - target.LocalDateTime, TimeSpan.Zero, TimeSpan.FromSeconds(5));
            // /time answers Unix milliseconds as a number.
            var cameraTime = DateTimeOffset.FromUnixTimeMilliseconds(await restHelper.RestGetAsync<long>("/time"));
            Assert.InRange(cameraTime - target, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task ClockModeAndNtpServerFollowTheCamera()
        {
            var timeService = new RayfinTimeService(restHelper);
            RayfinClockMode? mode = null;
            string server = null;
            timeService.ClockModeChanged += (_, m) => mode = m;
            timeService.NtpServerChanged += (_, s) => server = s;

            // Each setter raises its change event as part of the set, before any state is applied.
            await timeService.SetClockMode(RayfinClockMode.NTP);
            Assert.Equal(RayfinClockMode.NTP, mode);
            await timeService.SetNtpServer("ntp.local");
            Assert.Equal("ntp.local", server);

            // A later state overrides both earlier sets: time.IsAuto "False" maps to Manual, and
            // ntp.Server replaces "ntp.local".
            await timeService.ApplyStateAsync(new RayfinState(new() { ["time.IsAuto"] = "False", ["ntp.Server"] = "10.0.0.1" }));
            Assert.Equal(RayfinClockMode.Manual, mode);
            Assert.Equal("10.0.0.1", server);
        }

        [Fact]
        public async Task AuxDeviceAndLaserComeFromThePartialState()
        {
            // The trailing 1 in the aux keys matches the index passed to AuxDevicesVM.
            camera.State["auxinput.AuxDevice1"] = "Laser";
            camera.State["auxinput.BaudRate1"] = "9600";
            camera.State["laser.IsOn"] = "True";
            camera.State["led.IsLEDOn"] = "True";
            var laser = new LaserSettingsVM(restHelper, new InlineDispatcher());
            // The laser view model is handed to the aux view model, so one state read can update
            // both.
            var aux = new AuxDevicesVM(restHelper, 1, laser);

            // One GetStateAsync fills the aux device from the auxinput keys and the laser from
            // laser.IsOn. SerialStandard is not seeded in the state, yet "RS485" is expected.
            await aux.GetStateAsync();

            Assert.Equal("Laser", aux.SelectedDevice.Name);
            Assert.Equal("9600", aux.SelectedDevice.BaudRate);
            Assert.Equal("RS485", aux.SelectedDevice.SerialStandard);
            Assert.True(laser.LaserIsOn);
        }

        [Fact]
        public async Task LampSwitchIsSentAndTheCameraAnswerShown()
        {
            var led = new LEDSettingsVM(restHelper);

            // The command runs asynchronously, so the test polls up to 50 times at 100 ms, about 5
            // s, for LampIsOn.
            led.SetLampCmd.Execute(true);
            for (int i = 0; i < 50 && !led.LampIsOn; i++)
                await Task.Delay(100);

            Assert.True(led.LampIsOn);
            // The camera keeps the JSON literal true, in lower case.
            Assert.Equal("true", camera.Values["led/lamp/ison"]);
        }

        [Fact]
        public async Task VideoOutputModesAreListedAndAnInvalidListLeavesNone()
        {
            camera.Values["videooutput/output"] = "\"1080p30\"";
            // The modes reply is a JSON array of strings.
            camera.Values["videooutput/supportedoutputmodes"] = JsonSerializer.Serialize(new[] { "1080p30", "720p60" });
            // The view model loads the settings itself when it is made.
            var videoOutput = new RayfinVideoOutputSettingsVM(restHelper, new InlineDispatcher());
            // Loading starts in the constructor and is not awaited, so the test polls until both
            // modes arrive.
            for (int i = 0; i < 50 && videoOutput.SupportedVideoOutputModes.Count < 2; i++)
                await Task.Delay(100);

            Assert.Equal(new[] { "1080p30", "720p60" }, videoOutput.SupportedVideoOutputModes);
            Assert.Equal("1080p30", videoOutput.OutputFormat);

            // Malformed JSON and an empty output reply: reloading clears the earlier list rather
            // than keeping it, and OutputFormat becomes null.
            camera.Values["videooutput/supportedoutputmodes"] = "[\"1080p30\", oops";
            camera.Values["videooutput/output"] = "";
            await videoOutput.LoadSettings();
            Assert.Empty(videoOutput.SupportedVideoOutputModes);
            Assert.Null(videoOutput.OutputFormat);
        }

        [Fact]
        public async Task TheCameraKeepsWhatIsSetStepsItsValuesAndReportsThemInItsState()
        {
            camera.State["iso.ISOValue"] = "400";

            // A value segment after /lens/focus sets focus. The islocked and sharpness paths are
            // not served, and the server answers 404.
            await restHelper.RestGetAsync("/lens/focus/2.5");
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await restHelper.RestGetResponseAsync("/lens/focus/islocked")).StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await restHelper.RestGetResponseAsync("/lens/sharpness/3")).StatusCode);
            Assert.Equal(2.5f, await restHelper.RestGetAsync<float>("/lens/focus"));
            // As the camera control's ISO and zoom buttons step them.
            Assert.Equal(401, await restHelper.RestGetAsync<int>("/exposure/iso/up"));
            Assert.Equal(1f, await restHelper.RestGetAsync<float>("/lens/zoom/in"));

            // The full state shows all three changes, so values set through endpoints and seeded
            // state values are read from the same place.
            var state = new RayfinState(await restHelper.RestGetAsync<Dictionary<string, string>>("/state/full"));
            Assert.True(state.TryGetValue("iso.ISOValue", out int iso) && iso == 401);
            Assert.True(state.TryGetValue("focus.FocusValue", out float focus) && focus == 2.5f);
            Assert.True(state.TryGetValue("lens.ZoomLevel", out float zoom) && zoom == 1f);

            // As the pan and tilt joystick moves the head and reads where it is.
            await restHelper.RestGetAsync("pantilt/move/40/0");
            await Task.Delay(500);
            await restHelper.RestGetAsync("pantilt/stop");
            var head = await restHelper.RestGetAsync<Dictionary<string, string>>("pantilt/state");
            Assert.InRange(int.Parse(head["pan"]), 10, 200);
            Assert.Equal("0", head["tilt"]);
        }

        [Fact]
        public async Task TheRDIRateReachesTheCameraWithAPointInACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 0.5 formats as "0,5" by default. The assertion below requires the rate
            // to reach the camera as "0.5".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Internal RDI needs only the RestHelper, so the other three dependencies are null.
            var rdi = new DravaFen.Features.RDI.RDIService(null, null, null, restHelper);
            try
            {
                Assert.Equal("Success", await rdi.StartInternalRDIAsync());
            }
            finally
            {
                // The rate timer keeps running after the start, so it is stopped here whatever the
                // outcome. The culture is restored so later tests run under the original one.
                rdi.RDIInternalActualRateTimer.Stop();
                CultureInfo.CurrentCulture = culture;
            }

            // The rate was never seeded, so this value can only have come from the service.
            Assert.Equal("0.5", camera.Values["still/rdi/rate"]);
        }

        [Fact]
        public async Task CameraRDIThatStopsByItselfIsStartedAgain()
        {
            var rdi = new DravaFen.Features.RDI.RDIService(null, null, null, restHelper);
            Assert.Equal("Success", await rdi.StartInternalRDIAsync());

            // The camera stops capturing; the service polls it every 0.5 s and restarts after three misses.
            camera.Values["still/rdi/isrdiing"] = "false";
            // Waits up to 5 s until the camera reports capturing again and the service's IsRDIing
            // is true as well.
            for (var i = 0; i < 50 && !(camera.Values["still/rdi/isrdiing"] == "true" && rdi.IsRDIing); i++)
                await Task.Delay(100);
            await Task.Delay(200);
            // Stopped so the polling timer does not outlive the test.
            rdi.RDIInternalActualRateTimer.Stop();

            Assert.Equal("true", camera.Values["still/rdi/isrdiing"]);
        }

        /// <summary>
        /// Reports started and gives no media object, so the Rayfin recorder sees a started input
        /// without any local video.
        /// </summary>
        private class StartedInput : IPreviewInput
        {
            /// <summary>
            /// Empty accessors: subscribing has no effect and the event is never raised.
            /// </summary>
            public event EventHandler<bool?> IsStartedChanged { add { } remove { } }
            public bool? IsStarted => true;
            public IMObject GetMObject() => null;
            public Size GetResolution() => default;
            public Task StartAsync() => Task.CompletedTask;
            public Task StopAsync() => Task.CompletedTask;
        }

        [Fact]
        public async Task ACameraRecordingStartedByTheRecorderIsAnnouncedToTheView()
        {
            // Encoder and Resolution are set before StartAsync so the start has them.
            var recorder = new RayfinInternalRecorder(restHelper, new[] { new StartedInput() }, new InlineDispatcher()) { Encoder = "H264", Resolution = "HD" };
            var announced = new List<string>();
            recorder.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

            await recorder.StartAsync();
            // Captured between start and stop, since stopping changes RecordingState.
            var state = recorder.RecordingState;
            await recorder.StopAsync();
            // Stops the timer the recorder runs while recording, so it does not outlive the test.
            recorder.StopIsRecordingTimer();

            Assert.Equal(RecordingStates.Recording, state);
            Assert.Contains(nameof(RayfinInternalRecorder.RecordingState), announced);
        }

        [Fact]
        public async Task ARecordingStartWithoutACameraEndsStoppedWithTheError()
        {
            // A RayfinIPService with no address means the start has no camera to reach.
            var recorder = new RayfinInternalRecorder(new RestHelper(new RayfinIPService()), new[] { new StartedInput() }, new InlineDispatcher()) { Encoder = "H264", Resolution = "HD" };

            var start = recorder.StartAsync();

            // The start must finish within 10 s with a non-empty error text and leave the recorder
            // Stopped.
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(10000)));
            Assert.NotEqual(string.Empty, start.Result);
            Assert.Equal(RecordingStates.Stopped, recorder.RecordingState);
        }

        [Fact]
        public async Task WithoutACameraCallsGiveDefaults()
        {
            // With no address, IsConnected stays false, a typed GET yields the type's default (0),
            // and RestGetResponseAsync throws InvalidOperationException.
            var noCamera = new RestHelper(new RayfinIPService());

            Assert.False(noCamera.IsConnected);
            Assert.Equal(0, await noCamera.RestGetAsync<int>("/exposure/iso"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => noCamera.RestGetResponseAsync("recording/isrecording"));

            var files = new RayfinFileService(noCamera);
            await files.LoadSettings();
            // A failed load leaves StillDirectory as an empty string, not null.
            Assert.Equal(string.Empty, files.StillDirectory);

            // An address with no camera behind it: the requests fail and give defaults too.
            camera.Dispose();
            // After the server is gone, the address still resolves but nothing answers. The clock
            // mode falls back to Manual, SetTime raises no event, and RestGetResponseAsync returns
            // null instead of throwing.
            var timeService = new RayfinTimeService(restHelper);
            RayfinClockMode? mode = null;
            var timeReported = false;
            timeService.ClockModeChanged += (_, m) => mode = m;
            timeService.SystemDateTimeChanged += (_, _) => timeReported = true;
            await timeService.SetClockMode(RayfinClockMode.NTP);
            await timeService.SetTime(1);
            Assert.Equal(RayfinClockMode.Manual, mode);
            Assert.False(timeReported);
            Assert.Null(await restHelper.RestGetResponseAsync("device/ping"));
        }
    }
}
