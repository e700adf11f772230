/*
 * Drives SoldeNiaRecorder on channel 1, named "Cam A", with a writer over MWriterClass and a
 * PathParsingService that has "Videos" as its base folder. The tests cover resolved paths, splits,
 * refused starts, bitrate clamping, grid recording through MultiChannelRecorder, and the EmbedIO
 * recording API. NewRecorder builds a fresh recorder and writer for each test. Most tests point
 * the recorder at the per-test temporary folder with SetDirectory, and Dispose deletes it along
 * with everything recorded there. WithinAsync bounds each wait on a writer event to 10 seconds, so
 * a missing event fails the test instead of hanging it.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using DravaFen.API.Controllers;
using EmbedIO;
using EmbedIO.WebApi;
using DravaFen.Features.Recording;
using MPLATFORMLib;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Paths;
using SoldeNia.WPF.Shared.TimeSource;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Interfaces;
using Xunit;

namespace DravaFen.Tests;

/// <summary>
/// A channel's recorder: where a recording goes (base folder, directory and filename templates),
/// splitting to the next file, and what stops a start. The Medialooks writer is the stand-in, which
/// raises the writer's events itself.
/// </summary>
public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// A new temporary folder per test, because xUnit constructs the class anew for every test.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// IsStarted is fixed by the constructor argument, and GetMObject returns a new MLiveClass on
    /// each call.
    /// </summary>
    private sealed class Input(bool? isStarted) : IPreviewInput
    {
        public event EventHandler<bool?> IsStartedChanged { add { } remove { } }
        public bool? IsStarted => isStarted;
        public IMObject GetMObject() => new MLiveClass();
        public Size GetResolution() => default;
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// One PathParsingService fills both parsing parameters. inputStarted false gives a recorder
    /// whose only input reports not started.
    /// </summary>
    private static (SoldeNiaRecorder Recorder, SoldeNiaWriter Writer) NewRecorder(bool? inputStarted = true)
    {
        var inner = new MWriterClass();
        // The stats service wraps the same MWriterClass instance the writer drives.
        var writer = new SoldeNiaWriter("mp4", "", "test", null, inner, new RecordingStatsService(inner), new PCTimeSource());
        var parsing = new PathParsingService(1, () => "Cam A", new PCTimeSource(), "Videos", null, null);
        var recorder = new SoldeNiaRecorder(1, [new Input(inputStarted)], ["mpeg4"], writer, parsing, parsing);
        return (recorder, writer);
    }

    /// <summary>
    /// Fails unless the source completes within 10 s; Result then returns at once because the task
    /// has already finished.
    /// </summary>
    private static async Task<T> WithinAsync<T>(TaskCompletionSource<T> done)
    {
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
        return done.Task.Result;
    }

    [Fact]
    public async Task ARecordingIsNamedByTheTemplatesAndASplitNeverOverwritesTheFileBefore()
    {
        var (recorder, _) = NewRecorder();
        var states = new List<bool>();
        recorder.IsRecordingChanged += (_, e) => states.Add(e);
        // RunContinuationsAsynchronously keeps TrySetResult, called from the writer's event, from
        // running the test's continuation inline.
        var closed = new TaskCompletionSource<VideoInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        recorder.VideoCompleted += (_, e) => closed.TrySetResult(e);
        recorder.SetDirectory(new DirectoryInfo(folder));
        // ${channelname} resolves to "Cam A" and ${channel} to 1, giving <folder>/Cam
        // A/dive_1.mp4.
        recorder.DirectoryTemplate = "${channelname}";
        recorder.FilenameTemplate = "dive_${channel}";
        recorder.ReevaluateTagsOnSplit = true;

        await recorder.StartAsync();

        var first = Path.Combine(folder, "Cam A", "dive_1.mp4");
        Assert.Equal(first, recorder.Path);
        // Starting creates the resolved subfolder.
        Assert.True(Directory.Exists(Path.Combine(folder, "Cam A")));
        Assert.Equal(RecordingStates.Recording, recorder.RecordingState);
        Assert.Equal([true], states);

        // The writer has written the first file; the split asks for the name again and, finding
        // it taken, adds a timestamp.
        File.WriteAllBytes(first, new byte[8]);
        recorder.Split();

        // The timestamp's format is not fixed here, so only the prefix and the extension are
        // checked.
        Assert.StartsWith(Path.Combine(folder, "Cam A", "dive_1_"), recorder.Path);
        Assert.EndsWith(".mp4", recorder.Path);
        // The writer closes the first file on the split and tells its name and channel.
        var video = await WithinAsync(closed);
        // VideoCompleted reports the first file's path with channel number 1.
        Assert.Equal((first, 1), (video.Path, video.ChannelNumber));

        // A stop that asks for the recorded file (as the anomaly API does) gets the one just closed.
        var last = recorder.Path;
        // StopRecordingAsync returns the path of the file that was current when stopped, i.e. the
        // split file.
        Assert.Equal(last, await recorder.StopRecordingAsync());
        Assert.Equal([true, false], states);
        Assert.Equal(RecordingStates.Stopped, recorder.RecordingState);
    }

    [Fact]
    public async Task ASplitByTimeClosesTheFileWithoutHelp()
    {
        var (recorder, writer) = NewRecorder();
        recorder.SetDirectory(new DirectoryInfo(folder));
        var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        recorder.FileCompleted += (_, e) => closed.TrySetResult(e);
        // A 300 ms split time makes the writer close the first file by itself, with no call to
        // Split.
        writer.SetSplitTime(TimeSpan.FromMilliseconds(300));

        await recorder.StartAsync();
        var first = recorder.Path;

        Assert.Equal(first, await WithinAsync(closed));
        await recorder.StopAsync();
    }

    [Fact]
    public async Task TheStartCommandsStateHoldsBeforeAndAfterARecording()
    {
        // SoldeNiaRecorderVM.StartCmd runs only in the state NotRecording, which it takes from the recorder.
        var (recorder, _) = NewRecorder();
        recorder.SetDirectory(new DirectoryInfo(folder));
        Assert.Equal(RecordingStates.NotRecording, recorder.RecordingState);
        // NotRecording is the enum default, so a recorder that never started holds it.
        Assert.Equal(RecordingStates.NotRecording, default(RecordingStates));

        await recorder.StartAsync();
        Assert.NotEqual(RecordingStates.NotRecording, recorder.RecordingState);
        await recorder.StopAsync();

        // After StopAsync the state returns to NotRecording, so StartCmd can run again.
        Assert.Equal(RecordingStates.NotRecording, recorder.RecordingState);
    }

    /// <summary>
    /// Always active, so MultiChannelRecorder behaves as in grid mode.
    /// </summary>
    private sealed class GridMode : DravaFen.Features.Grid.IGridModeTracker
    {
        public bool IsActive => true;
    }

    [Fact]
    public async Task AGridRecordingWithNoDataLogFolderChosenReachesRecordingAndLogsInTheProgramsLogFolder()
    {
        var (recorder, _) = NewRecorder();
        var grid = new DravaFen.Features.Grid.MultiChannelRecorder([recorder], new GridMode());
        grid.SetFilename(Path.Combine(folder, "grid"));
        var logging = new SoldeNia.WPF.Features.DataLogging.DataLoggingService(new SoldeNia.WPF.Shared.Unsorted.DataRelayService(), new PCTimeSource());
        var logged = new List<FileInfo>();
        logging.DataLogged += (_, f) => logged.Add(f);
        // As ViewModelLocator.Features: the data-log folder of a DataLoggingVM where none is chosen.
        _ = new SoldeNia.WPF.Features.DataLogging.DataLogger(grid, () => new DravaFen.Features.Data.DataLoggingVM(1).Directory?.FullName, logging);

        await grid.StartAsync();

        Assert.Equal(RecordingStates.Recording, grid.RecordingState);
        // Exactly one data-log file is expected from the grid start.
        Assert.Equal(Path.GetFullPath("log"), Assert.Single(logged).DirectoryName);
        await grid.StopAsync();
    }

    [Fact]
    public async Task AChannelThatStopsOnItsOwnEndsTheGridRecordingAndRecordsByItsTemplatesAgain()
    {
        var (recorder, _) = NewRecorder();
        recorder.SetDirectory(new DirectoryInfo(folder));
        var grid = new DravaFen.Features.Grid.MultiChannelRecorder([recorder], new GridMode());
        grid.SetFilename(Path.Combine(folder, "grid"));
        await grid.StartAsync();

        // Stopping the channel directly is enough to end the grid recording as Stopped.
        await recorder.StopAsync();
        Assert.Equal(RecordingStates.Stopped, grid.RecordingState);

        recorder.DirectoryTemplate = "${channelname}";
        recorder.FilenameTemplate = "dive_${channel}";
        // Once the grid has ended, a fresh start uses the channel's own templates again rather
        // than the grid filename.
        await recorder.StartAsync();

        Assert.Equal(Path.Combine(folder, "Cam A", "dive_1.mp4"), recorder.Path);
        await recorder.StopAsync();
    }

    [Fact]
    public async Task WithoutAFolderOrAFilenameTheStartIsRefusedAndWithoutAStartedInputItFails()
    {
        var (recorder, _) = NewRecorder();
        var errors = new List<string>();
        recorder.Error += (_, e) => errors.Add(e);

        // The first start has no folder and raises the folder error. The second has a folder but
        // an empty filename, so only the filename error follows; neither start records.
        await recorder.StartAsync();
        recorder.SetDirectory(new DirectoryInfo(folder));
        recorder.FilenameTemplate = string.Empty;
        await recorder.StartAsync();

        Assert.Equal(["Please select a directory before recording video", "You must enter a filename before recording video"], errors);
        Assert.False(recorder.IsRecording);

        var (stopped, _) = NewRecorder(inputStarted: false);
        // With an input that reports not started, the test expects StartAsync to throw
        // NullReferenceException rather than report through Error.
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
        var port = Loopback.FreePort();
        var (recorder, _) = NewRecorder();
        recorder.DirectoryTemplate = "${channelname}";
        // As ViewModelLocator.WebServices serves /api/recording on port 8088, here on 127.0.0.1.
        using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        server.WithWebApi("/api/recording", m => m.WithController(() => new RecordingController(recorder)));
        // Not awaited; the server runs until the using disposes it at the end of the test.
        _ = server.RunAsync();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/recording/") };
        var file = Path.Combine(folder, "ie", "dive 4.mp4");

        // The full path contains a space, so it is escaped into the query.
        var named = await client.PutAsync($"filename?filename={Uri.EscapeDataString(file)}", null);
        await client.PostAsync("start", null);

        Assert.Equal(HttpStatusCode.OK, named.StatusCode);
        // The file's folder becomes the base; the directory template still applies beneath it.
        Assert.Equal(Path.Combine(folder, "ie", "Cam A", "dive 4.mp4"), recorder.Path);
        // The status is returned as a JSON string, hence the quotes.
        Assert.Equal("\"Recording\"", await client.GetStringAsync("status"));

        await client.PostAsync("stop", null);
        Assert.Equal("\"Stopped\"", await client.GetStringAsync("status"));
    }
}
