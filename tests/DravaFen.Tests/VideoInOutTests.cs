using System.Text;
using DravaFen.Features.Edge;
using DravaFen.Features.Onvif;
using DravaFen.Features.RTSPOutput;
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using Xunit;

namespace DravaFen.Tests;

public class VideoInOutTests
{
    [Fact]
    public void TheOnvifFinderReadsTheCameraOfAProbeMatch()
    {
        // A reply as a camera sends it to the probe; the finder reads it the same way off the socket.
        var reply = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><e:Envelope><e:Body><d:ProbeMatches><d:ProbeMatch>" +
            "<d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/hardware/Dome%20X2 " +
            "onvif://www.onvif.org/name/Acme%20Imaging onvif://www.onvif.org/location/</d:Scopes>" +
            "<d:XAddrs>http://127.0.0.1/onvif/device_service</d:XAddrs></d:ProbeMatch></d:ProbeMatches></e:Body></e:Envelope>";

        var camera = SoldeNiaOnvifCameraFinder.ParseProbeMatch(reply);

        Assert.Equal("Acme Dome X2", camera!.CameraName);
        Assert.Equal("127.0.0.1", camera.IPAddress);
        // The finder's own probe, or a reply without an address, is no camera.
        var probe = Encoding.ASCII.GetString(SoldeNiaOnvifCameraFinder.NewProbeMessage(Guid.NewGuid()));
        Assert.Null(SoldeNiaOnvifCameraFinder.ParseProbeMatch(probe));
        Assert.Null(SoldeNiaOnvifCameraFinder.ParseProbeMatch(reply.Replace("http://127.0.0.1", "https://host")));
    }

    [Fact]
    public void EachProbeCarriesItsOwnMessageIdAndAnEmptyIdIsRefused()
    {
        var id = Guid.NewGuid();
        var probe = Encoding.ASCII.GetString(SoldeNiaOnvifCameraFinder.NewProbeMessage(id));

        Assert.Contains($"<w:MessageID>uuid:{id}</w:MessageID>", probe);
        Assert.Contains("<d:Types>dn:NetworkVideoTransmitter</d:Types>", probe);
        Assert.Throws<ArgumentException>(() => SoldeNiaOnvifCameraFinder.NewProbeMessage(Guid.Empty));
    }

    [Fact]
    public async Task TheUdpOutputWritesThePreviewTo127001AndTheUdpInputPlaysItIntoAPreview()
    {
        // The channel's preview shows a source; the output writes that source to the address.
        var preview = new SoldeNiaPreview();
        var source = new MLiveClass();
        await preview.StartAsync(source);
        var writer = new MWriterClass();
        var output = new UDPOutputVM(preview, writer, "udp://127.0.0.1:12345");

        await output.StartAsync();
        writer.WriterNameGet(out var written);
        writer.ObjectStateGet(out var writing);
        Assert.Equal("udp://127.0.0.1:12345", written);
        Assert.Equal(eMState.eMS_Running, writing);
        await output.StopAsync();
        writer.ObjectStateGet(out var closed);
        Assert.Equal(eMState.eMS_Closed, closed);

        // Another channel plays the same address with the low-delay defaults into its preview.
        var inputPreview = new SoldeNiaPreview(1);
        var file = new MFileClass();
        var input = new UDPInputVM(inputPreview, file, "udp://127.0.0.1:12345");

        await input.StartAsync();
        file.FileNameGet(out var played);
        file.FileStateGet(out var playing, out _);
        Assert.Equal("udp://127.0.0.1:12345", played);
        Assert.Equal(eMState.eMS_Running, playing);
        Assert.Same(file, inputPreview.GetSource());
        Assert.True(inputPreview.IsStarted);
        // Stopping closes the file only; the preview keeps its last source.
        await input.StopAsync();
        file.FileStateGet(out var stopped, out _);
        Assert.Equal(eMState.eMS_Closed, stopped);
        Assert.True(inputPreview.IsStarted);
    }

    [Fact]
    public async Task AChannelsRtspOutputStartsAgainAfterItWasStopped()
    {
        // Built as the locator builds a channel's output: its inputs, a scaler and the channel number.
        var input = new FenreRiaSource { IsStarted = true };
        var output = new RTSPOutputVM(new IPreviewInput[] { input }, new VideoScalingService(), 1);

        await output.Start();
        Assert.True(output.IsStarted);
        await output.Stop();
        Assert.False(output.IsStarted);
        await output.Start();
        Assert.True(output.IsStarted);
    }
}
