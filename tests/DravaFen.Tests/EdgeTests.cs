/*
 * Runs three edge tests. The first gives an edge output a fixed encoder and checks that starting
 * it passes that encoder to the WebRTC streamer. The second hosts the edge REST controller on a
 * local EmbedIO server and calls its start-all and stop-all routes while no edge server connection
 * exists. The third checks that applying saved server settings keeps their reconnect choice.
 */
using System.Net;
using System.Net.Sockets;
using DravaFen.Features.Edge;
using EmbedIO;
using EmbedIO.WebApi;
using MPLATFORMLib;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using Xunit;

namespace DravaFen.Tests;

public class EdgeTests
{
    /// <summary>
    /// Input that always reports itself started, so the edge output has a running source to take
    /// without starting any device; it raises no events, returns a null media object and a default
    /// resolution.
    /// </summary>
    private sealed class StartedInput : IPreviewInput
    {
        public event EventHandler<bool?> IsStartedChanged { add { } remove { } }
        public bool? IsStarted => true;
        public IMObject GetMObject() => null!;
        public System.Drawing.Size GetResolution() => default;
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task TheEncoderChosenForTheEdgeOutputIsTheOneTheWebRtcStreamerIsGiven()
    {
        // The connection provider yields null, so nothing in this test reaches a live edge
        // connection; the encoder is set once in the initializer.
        var webRtc = new SoldeNiaWebRTCOutput(new MWebRTC_PluginClass(), new ConsoleLogger());
        var dataOutput = new EdgeDataOutputService(new DataRelayService(), connectionProvider: () => null!);
        var output = new EdgeOutputService(1, [new StartedInput()], new EdgeServerModel(), new VideoScalingService(),
            [webRtc], dataOutput) { Encoder = "h264" };

        // Starting with this streamer must copy the output's encoder onto it, so both read "h264"
        // afterwards.
        await output.StartAsync(webRtc);

        Assert.Equal("h264", output.Encoder);
        Assert.Equal("h264", webRtc.Encoder);
    }

    [Fact]
    public async Task TheEdgeApiRefusesToStartWhileNotConnectedAndStopsWithoutCondition()
    {
        // One channel's edge output and the sources service, as ViewModelLocator joins them.
        var dataOutput = new EdgeDataOutputService(new DataRelayService(), connectionProvider: () => null!);
        // The output has no inputs or streamers, and its default server model is not connected;
        // the controller needs only the connection check to answer.
        var output = new EdgeOutputService(1, Array.Empty<IPreviewInput>(), new EdgeServerModel(), new VideoScalingService(),
            Array.Empty<IOutputStreamer>(), dataOutput);
        var sources = new EdgeSourcesService(Array.Empty<EdgeSource>(), [(output, () => "Channel 1")], null!);

        // The server as ViewModelLocator.WebServices builds it (port 13000 there), on a free port of this machine.
        var port = Loopback.FreePort();
        using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        server.WithCors("*", "*", "*").WithLocalSessionManager()
            .WithWebApi("/api/edge", m => m.WithController(() => new RestEdgeController([output], sources)));
        // The run task is discarded and the server is disposed at the end of the test, which stops
        // it.
        _ = server.RunAsync();

        using var client = new HttpClient();
        var start = await client.GetAsync($"http://127.0.0.1:{port}/api/edge/startall");
        var stop = await client.GetAsync($"http://127.0.0.1:{port}/api/edge/stopall");

        // Start-all answers 400 with a plain-text reason instead of failing silently, while
        // stop-all answers 200 and leaves the output not streaming.
        Assert.Equal(HttpStatusCode.BadRequest, start.StatusCode);
        Assert.Equal("Not connected to edge server.", await start.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, stop.StatusCode);
        Assert.False(output.IsStreaming);
    }

    [Fact]
    public async Task TheSavedChoiceNotToReconnectIsKeptWhenTheSettingsAreApplied()
    {
        // The saved copy is not connected, so applying it starts no connection.
        var sources = new EdgeSourcesService(Array.Empty<EdgeSource>(), [], null!);
        var server = new EdgeServerVM(0, sources, null!, null!, new EdgeServerModel());

        // The single-argument view model serves as the saved settings copy; with IsAutoReconnect
        // false, the applied settings must not turn reconnecting back on.
        await server.ApplySettingsAsync(new EdgeServerVM(0) { Address = "127.0.0.1:5000", IsAutoReconnect = false });

        Assert.False(server.IsAutoReconnect);
    }
}
