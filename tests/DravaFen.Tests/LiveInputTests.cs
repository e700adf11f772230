/*
 * Drives the live input classes without capture hardware. Device, input, format and gain choices
 * are made on FenreRiaSource, video is detected once a picture size is set, and the source starts
 * and stops. The tests also cover scaling, MPLink network inputs and the remote audio web API.
 * Tests that need devices put a device list in an environment variable before creating the source.
 * Dispose clears that variable, so sources built later list no devices.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Inspector;
using EmbedIO;
using EmbedIO.WebApi;
using MPLATFORMLib;
using SoldeNia.WPF.Shared.TimeSource;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using Xunit;

namespace DravaFen.Tests;

public class LiveInputTests : IDisposable
{
    // The devices the Medialooks stand-in lists (a DeckLink card lists "Auto" first); tests that name devices set them.
    private const string Devices = "video=DeckLink Mini Recorder|SDI,HDMI|Auto,HD1080 59.94i 1920x1080@29.97i 16:9,HD720 59.94p 1280x720@59.94p 16:9;video=USB Capture|HDMI|1920x1080@30.00p;ext_audio=Line In;ext_audio=USB Microphone";

    public void Dispose() => Environment.SetEnvironmentVariable("MPLATFORM_STANDIN_DEVICES", null);

    [Fact]
    public void DeviceInputAndAudioChoicesReachTheLiveSource()
    {
        Environment.SetEnvironmentVariable("MPLATFORM_STANDIN_DEVICES", Devices);
        var source = new FenreRiaSource();
        var devices = new List<string>();
        source.DeviceChanged += (_, d) => devices.Add(d);

        // DeviceChanged fires once, for the video device; the audio calls below add nothing to the
        // list.
        source.DeviceSet(DeviceTypes.Video, "DeckLink Mini Recorder");
        source.InputSet("SDI");
        source.SetDevice("Ext_Audio", "Line In");
        // This replaces Line In with USB Microphone, which is what DeviceGet returns for
        // ext_audio.
        source.SetAudioDevice("USB Microphone", 80);

        Assert.Equal("DeckLink Mini Recorder", source.GetDevice());
        Assert.Equal(["DeckLink Mini Recorder"], devices);
        Assert.Equal("SDI", source.GetInput());
        source.DeviceGet("ext_audio", out var audio, out _, out _);
        Assert.Equal("USB Microphone", audio);
        // Gain is sent as an offset from -100.
        source.PropsGet("object::audio_gain", out var gain);
        // A gain of 80 becomes -100 + 80 = -20, and a gain of 100 becomes 0.
        Assert.Equal("-20", gain);
        source.SetAudioGain(100);
        source.PropsGet("object::audio_gain", out gain);
        Assert.Equal("0", gain);
    }

    [Fact]
    public async Task TheSourceHasVideoOnlyWithAPictureSizeAndStartsAndStops()
    {
        var source = new FenreRiaSource();
        var states = new List<bool?>();
        source.IsStartedChanged += (_, s) => states.Add(s);

        // There is no video until a format with a picture size has been set.
        Assert.False(await source.HasVideoAsync());
        var props = new M_VID_PROPS { nWidth = 1920, nHeight = 1080 };
        source.FormatVideoSet(eMFormatType.eMFT_Input, ref props);
        Assert.True(await source.HasVideoAsync());
        Assert.Equal(new Size(1920, 1080), source.GetResolution());
        // Read through the IMObject interface, the source reports the same size.
        Assert.Equal(new Size(1920, 1080), ((IMObject)source).GetResolution());

        await source.StartAsync();
        await source.StopAsync();
        // Each start and each stop raise IsStartedChanged exactly once.
        Assert.Equal([true, false], states);
    }

    [Fact]
    public void TheCaptureCardsInputsAndFormatsAreListedAndAnUnknownCardRefused()
    {
        // As LiveSourceVM lists the cards, chooses one (SetVideoDevice) and lists its inputs and formats.
        Environment.SetEnvironmentVariable("MPLATFORM_STANDIN_DEVICES", Devices);
        var source = new FenreRiaSource();

        Assert.Equal(["DeckLink Mini Recorder", "USB Capture"], source.GetCaptureDevices());
        // An unknown card name throws a COMException.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => source.DeviceSet(DeviceTypes.Video, "Missing Card"));

        source.DeviceSet(DeviceTypes.Video, "DeckLink Mini Recorder");
        Assert.Equal(["SDI", "HDMI"], source.GetVideoInputs());
        Assert.Equal(["HD1080 59.94i 1920x1080@29.97i 16:9", "HD720 59.94p 1280x720@59.94p 16:9"], source.GetVideoFormats());
        // Choosing by full name sets the resolution to that format's 1280x720.
        source.FormatVideoSet("HD720 59.94p 1280x720@59.94p 16:9");
        Assert.Equal(new Size(1280, 720), source.GetResolution());
        Assert.Equal("HD720 59.94p 1280x720@59.94p 16:9", source.GetFormat());
    }

    [Fact]
    public void TheStandInListsNoDevicesSoNothingIsDetectedOrConfigured()
    {
        var source = new FenreRiaSource();

        Assert.Empty(source.GetCaptureDevices());
        Assert.Empty(source.GetVideoInputs());
        Assert.Empty(source.GetVideoFormats());
        Assert.Empty(source.GetAudioInputs());
        // With no formats listed, choosing one changes nothing.
        source.FormatVideoSet("1920x1080@29.97i");
        source.SetFormat("1920x1080@29.97i");
        Assert.Equal(new Size(0, 0), source.GetResolution());
    }

    [Fact]
    public async Task InputConfigurationOverTheStandInsDevicesIsEmpty()
    {
        var service = new InputConfigurationService();

        // With no devices listed, starting finds nothing to configure.
        await service.StartAsync();

        Assert.Empty(service.Configurations);
    }

    [Theory]
    [InlineData("HD1080 59.94i 1920x1080@29.97i 16:9", "1920x1080@29.97i")]
    [InlineData("1280x720@60p", "1280x720@60p")]
    [InlineData("Auto", "Auto")]
    public void FormatNamesShortenToSizeAndRate(string format, string friendly)
    {
        Assert.Equal(friendly, format.ToFriendlyFormat());
        Assert.Equal(friendly, friendly.ToFriendlyFormat());
    }

    [Fact]
    public void AScaledSourcePlaysTheInputAtTheAskedSizeAndRate()
    {
        var input = new FenreRiaSource();
        input.ObjectNameSet("Channel1");

        // The requested output is 720x480 at 29.97 frames per second; the output format and the
        // running state are read back below.
        var scaled = new VideoScalingService().GetScaledSource(input, new Size(720, 480), 29.97);

        scaled.FormatVideoGet(eMFormatType.eMFT_Output, out var props, out _, out _);
        Assert.Equal(720, props.nWidth);
        Assert.Equal(480, props.nHeight);
        Assert.Equal(29.97, props.dblRate);
        Assert.Equal(new Size(720, 480), scaled.GetResolution());
        scaled.ObjectStateGet(out var state);
        // The scaled source is already running, with no start call made.
        Assert.Equal(eMState.eMS_Running, state);
    }

    [Fact]
    public async Task AnMPLinkPlaysTheAddressAndLinksItsLiveObjectToIt()
    {
        var link = new MPLink();
        var states = new List<bool?>();
        link.IsStartedChanged += (_, s) => states.Add(s);

        // The address and parameters stay on the link, so a later StartAsync with no arguments can
        // reuse them.
        await link.StartAsync("rtsp://127.0.0.1:5540/ch0", "rtsp_transport=tcp");

        Assert.Equal("rtsp://127.0.0.1:5540/ch0", link.GetAddress());
        Assert.Equal("rtsp_transport=tcp", link.Parameters);
        link.PropsGet("network.buffer_min", out var buffer);
        // Starting sets network.buffer_min to 5 on the link, and the no-signal wait on its live
        // object to 500 ms.
        Assert.Equal("5", buffer);
        var live = (MLiveClass)link.GetMObject();
        live.DeviceGet("mplink", out var linked, out _, out _);
        Assert.Equal("mp://" + link.GetName(), linked);
        live.PropsGet("object::no_signal.max_wait_msec", out var wait);
        Assert.Equal("500", wait);
        // An unset buffer reads as 0.
        Assert.Equal(0, link.GetBuffer());

        await link.StopAsync();
        // Starting again uses the last address and properties.
        await link.StartAsync();
        Assert.Equal("rtsp://127.0.0.1:5540/ch0", link.GetAddress());
        // The three changes come from the start, the stop and the restart.
        Assert.Equal([true, false, true], states);
    }

    [Fact]
    public async Task TheRemoteAudioApiOpensTheInspectionAudioInputOnTheAddressItIsSent()
    {
        var port = Loopback.FreePort();
        var audio = new InspectorAudioService(new PCTimeSource());
        // As ViewModelLocator.WebServices serves /api/audio on the 13000 inspection server, here on 127.0.0.1.
        using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        // The controller is given the service's audio input cast to MPLink, so that input has to
        // be an MPLink.
        server.WithWebApi("/api/audio", m => m.WithController(() => new RemoteAudioController((MPLink)audio.AudioInput)));
        _ = server.RunAsync();
        Assert.False(audio.IsConnected());

        using var client = new HttpClient();
        // The body carries the address the audio input is to open.
        var response = await client.PostAsJsonAsync($"http://127.0.0.1:{port}/api/audio/start", new Dictionary<string, string> { ["Address"] = "udp://127.0.0.1:55555" });
        // The controller starts the input without waiting for it.
        for (var i = 0; i < 50 && !audio.IsConnected(); i++)
        {
            // This polls up to 50 times at 100 ms, about five seconds, until the input reports it
            // is connected.
            await Task.Delay(100);
        }

        // A success status only shows the request was accepted; the connection is checked on its
        // own.
        Assert.True(response.IsSuccessStatusCode);
        Assert.True(audio.IsConnected());
        Assert.Equal("udp://127.0.0.1:55555", ((MPLink)audio.AudioInput).GetAddress());
    }
}
