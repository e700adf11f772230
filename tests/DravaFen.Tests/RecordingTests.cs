using System.Drawing;
using System.Net;
using System.Net.Sockets;
using DravaFen.API.Controllers;
using EmbedIO;
using EmbedIO.WebApi;
using System.Reflection;
using DravaFen.Features.Recording;
using MPLATFORMLib;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Paths;
using SoldeNia.WPF.Shared.TimeSource;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Interfaces;
using Xunit;

namespace DravaFen.Tests;

/// <summary>
/// A channel's recorder: where a recording goes (base folder, directory and filename templates),
/// splitting to the next file, and what stops a start. The Medialooks writer is the stand-in, so
/// its "start" event is raised the way the writer would.
/// </summary>
public sealed class RecordingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private sealed class Input(bool? isStarted) : IPreviewInput
    {
        public event EventHandler<bool?> IsStartedChanged { add { } remove { } }
        public bool? IsStarted => isStarted;
        public IMObject GetMObject() => new MLiveClass();
        public Size GetResolution() => default;
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
    }

    private static (SoldeNiaRecorder Recorder, SoldeNiaWriter Writer) NewRecorder(bool? inputStarted = true)
    {
        var inner = new MWriterClass();
        var writer = new SoldeNiaWriter("mp4", "", "test", null, inner, new RecordingStatsService(inner), new PCTimeSource());
        var parsing = new PathParsingService(1, () => "Cam A", new PCTimeSource(), "Videos", null, null);
        var recorder = new SoldeNiaRecorder(1, [new Input(inputStarted)], ["mpeg4"], writer, parsing, parsing);
        return (recorder, writer);
    }

    /// <summary>
    /// Starts and raises the writer's "start" until the start returns.
    /// </summary>
    private static Task StartAsync(SoldeNiaRecorder recorder, SoldeNiaWriter writer) => WhileStartingAsync(recorder.StartAsync(), writer);

    private static async Task WhileStartingAsync(Task start, SoldeNiaWriter writer)
    {
        var handler = typeof(SoldeNiaWriter).GetMethod("SoldeNiaMultiTransportWriter_OnEventSafe", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var until = DateTime.Now.AddSeconds(10);
        while (!start.IsCompleted && DateTime.Now < until)
        {
            handler.Invoke(writer, ["0", "start", writer.Path ?? string.Empty, null]);
            await Task.Delay(50);
        }
        await start;
    }

    [Fact]
    public async Task ARecordingIsNamedByTheTemplatesAndASplitNeverOverwritesTheFileBefore()
    {
        var (recorder, writer) = NewRecorder();
        var states = new List<bool>();
        recorder.IsRecordingChanged += (_, e) => states.Add(e);
        recorder.SetDirectory(new DirectoryInfo(folder));
        recorder.DirectoryTemplate = "${channelname}";
        recorder.FilenameTemplate = "dive_${channel}";
        recorder.ReevaluateTagsOnSplit = true;

        await StartAsync(recorder, writer);

        var first = Path.Combine(folder, "Cam A", "dive_1.mp4");
        Assert.Equal(first, recorder.Path);
        Assert.True(Directory.Exists(Path.Combine(folder, "Cam A")));
        Assert.Equal(RecordingStates.Recording, recorder.RecordingState);
        Assert.Equal([true], states);

        // The writer has written the first file; the split asks for the name again and, finding
        // it taken, adds a timestamp.
        File.WriteAllBytes(first, new byte[8]);
        recorder.Split();

        Assert.StartsWith(Path.Combine(folder, "Cam A", "dive_1_"), recorder.Path);
        Assert.EndsWith(".mp4", recorder.Path);

        await recorder.StopAsync();
        Assert.Equal([true, false], states);
        Assert.Equal(RecordingStates.Stopped, recorder.RecordingState);
    }

    [Fact]
    public async Task WithoutAFolderOrAFilenameTheStartIsRefusedAndWithoutAStartedInputItFails()
    {
        var (recorder, _) = NewRecorder();
        var errors = new List<string>();
        recorder.Error += (_, e) => errors.Add(e);

        await recorder.StartAsync();
        recorder.SetDirectory(new DirectoryInfo(folder));
        recorder.FilenameTemplate = string.Empty;
        await recorder.StartAsync();

        Assert.Equal(["Please select a directory before recording video", "You must enter a filename before recording video"], errors);
        Assert.False(recorder.IsRecording);

        var (stopped, _) = NewRecorder(inputStarted: false);
        await Assert.ThrowsAsync<NullReferenceException>(() => stopped.StartAsync());
    }

    [Theory]
    [InlineData(500, 100)]
    [InlineData(0, 1)]
    [InlineData(8, 8)]
    public void TheBitrateIsKeptBetweenOneAndAHundredMegabits(int set, int kept)
    {
        var (recorder, _) = NewRecorder();

        recorder.Bitrate = set;

        Assert.Equal(kept, recorder.Bitrate);
    }

    [Fact]
    public async Task TheIntegrityElementsNameTheFileAndStartAndStopThroughTheRecordingApi()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (recorder, writer) = NewRecorder();
        recorder.DirectoryTemplate = "${channelname}";
        // As ViewModelLocator.4 serves /api/recording on port 8088, here on 127.0.0.1.
        using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        server.WithWebApi("/api/recording", m => m.WithController(() => new RecordingController(recorder)));
        _ = server.RunAsync();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/recording/") };
        var file = Path.Combine(folder, "ie", "dive 4.mp4");

        var named = await client.PutAsync($"filename?filename={Uri.EscapeDataString(file)}", null);
        await WhileStartingAsync(client.PostAsync("start", null), writer);

        Assert.Equal(HttpStatusCode.OK, named.StatusCode);
        // The file's folder becomes the base; the directory template still applies beneath it.
        Assert.Equal(Path.Combine(folder, "ie", "Cam A", "dive 4.mp4"), recorder.Path);
        Assert.Equal("\"Recording\"", await client.GetStringAsync("status"));

        await client.PostAsync("stop", null);
        Assert.Equal("\"Stopped\"", await client.GetStringAsync("status"));
    }
}
