/*
 * Exercises recording services against a temporary folder. FolderWatcherService must raise
 * LimitExceeded once files pass a size limit, and Encoding.GetBitrate must pick a rate from height
 * and codec. RecordingStatsService polls an MWriterClass, and SoldeNiaWriter renames closed
 * segment files. Writer tests go through NewWriter, which gives each writer its own MWriterClass,
 * shares it with a stats service and collects FileCompleted names. RecordAsync then starts, splits
 * and stops, waiting after each step for the next completed file. Touch creates the file the
 * writer reports as closed, so renames can be checked on disk.
 */
using System.Drawing;
using System.Reflection;
using MPLATFORMLib;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Services;
using Xunit;

namespace DravaFen.Tests;

/// <summary>
/// Recording to file (the writer's file naming and splitting rules), recording statistics, the
/// folder watcher, and the bitrate rule they rest on. The Medialooks writer is the stand-in, which
/// raises the writer's events itself.
/// </summary>
public class SymeBexRecordingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // ---- folder watcher ----

    [Fact]
    public async Task FolderWatcherSeesAFileWrittenIntoTheFolderAndReportsTheLimit()
    {
        var watcher = new FolderWatcherService { GBLimit = 1e-9f }; // 1 byte
        var exceeded = new TaskCompletionSource();
        watcher.LimitExceeded += (_, _) => exceeded.TrySetResult();
        // The file is written after SetFolder, so the event has to come from watching, not from a
        // first scan.
        watcher.SetFolder(new DirectoryInfo(folder));

        await File.WriteAllBytesAsync(Path.Combine(folder, "20240101-120000-bb-channel1.mp4"), new byte[64]);

        // WhenAny against a ten-second delay bounds the wait: the test fails if LimitExceeded has
        // not come by then.
        Assert.Same(exceeded.Task, await Task.WhenAny(exceeded.Task, Task.Delay(10000)));
    }

    [Fact]
    public async Task FolderWatcherStaysQuietUnderTheLimit()
    {
        var watcher = new FolderWatcherService(); // 100 GB
        var raised = false;
        watcher.LimitExceeded += (_, _) => raised = true;
        watcher.SetFolder(new DirectoryInfo(folder));

        await File.WriteAllBytesAsync(Path.Combine(folder, "small.mp4"), new byte[64]);
        // Half a second gives the watcher time to see the file; 64 bytes are far under the limit,
        // so nothing is raised.
        await Task.Delay(500);

        Assert.False(raised);
    }

    [Fact]
    public void FolderWatcherAcceptsAMissingOrNullFolderWithoutWatching()
    {
        var watcher = new FolderWatcherService();
        var missing = new DirectoryInfo(Path.Combine(folder, "missing"));

        // A folder that does not exist is stored as it is without throwing, and null clears it.
        watcher.SetFolder(missing);
        Assert.Same(missing, watcher.FolderToWatch);

        watcher.SetFolder(null);
        Assert.Null(watcher.FolderToWatch);
    }

    // ---- bitrate rule ----

    [Theory]
    [InlineData(720, "n264", 4)]
    [InlineData(1080, "N265", 4)]
    [InlineData(1080, "q265hw", 4)]
    [InlineData(1080, "mpeg4", 12)]
    [InlineData(2160, "n264", 32)]
    [InlineData(480, "unknown", 4)]
    public void BitrateFollowsHeightAndCodec(int height, string codec, float mbps)
    {
        // Width stays 1920 while height and codec vary. The expected rates are 4 Mbps for n264,
        // N265 and q265hw at 720 or 1080, 12 for mpeg4 at 1080, 32 for n264 at 2160, and 4 for an
        // unknown codec at 480. Codec names match regardless of case.
        Assert.Equal(mbps, SymeBex.DVR.Helpers.Encoding.GetBitrate(new Size(1920, height), codec));
    }

    [Fact]
    public void BitrateNeedsACodec()
    {
        // A null codec throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => SymeBex.DVR.Helpers.Encoding.GetBitrate(new Size(1920, 1080), null));
    }

    // ---- recording statistics ----

    [Fact]
    public async Task StatsArePolledWhileTheWriterRunsAndGiveDurationAndBuffer()
    {
        var writer = new MWriterClass();
        // stat::buffered is set on the writer before start, so 7 is the buffer in use the stats
        // service should read.
        writer.PropsSet("stat::buffered", "7");
        var stats = new RecordingStatsService(writer);
        var updated = new TaskCompletionSource<string>();
        stats.RecordingStatsUpdated += (_, text) => updated.TrySetResult(text);
        TimeSpan? duration = null;
        stats.RecordingDurationChanged += (_, d) => duration = d;

        writer.ObjectStart(null);

        // A ten-second bound on the first RecordingStatsUpdated; its text must include the total
        // video time.
        Assert.Same(updated.Task, await Task.WhenAny(updated.Task, Task.Delay(10000)));
        Assert.Contains("Total Video Time: ", updated.Task.Result);
        await Task.Delay(200);
        // The duration must lie between 0.5 s and 10 s, and RecordingDuration must match the last
        // value raised.
        Assert.InRange(duration.Value, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(10));
        Assert.Equal(duration, stats.RecordingDuration);
        Assert.Equal(7, stats.Buffer);
        // With writer.buffers never set here, GetMaxBuffer must still report more than the 7
        // buffered.
        Assert.True(stats.GetMaxBuffer() > 7);
        writer.ObjectClose();
    }

    [Fact]
    public async Task AFullBufferIsReportedAndStopsPolling()
    {
        var writer = new MWriterClass();
        writer.PropsSet("writer.buffers", "10");
        // Buffered equals the maximum of 10, which counts as full.
        writer.PropsSet("stat::buffered", "10");
        var stats = new RecordingStatsService(writer);
        var exceeded = 0;
        // Interlocked because the event may be raised from the polling side, off the test thread.
        stats.BufferExceeded += (_, _) => Interlocked.Increment(ref exceeded);

        writer.ObjectStart(null);
        await Task.Delay(3500);

        // Over 3.5 s, BufferExceeded must fire exactly once: after a full buffer is reported, it
        // is not raised again.
        Assert.Equal(1, exceeded);
    }

    [Fact]
    public void MaxBufferIsWrittenToTheWriter()
    {
        var writer = new MWriterClass();
        var stats = new RecordingStatsService(writer);

        // SetMaxBuffer stores the value as text in the writer's writer.buffers property.
        stats.SetMaxBuffer(64);

        writer.PropsGet("writer.buffers", out string value);
        Assert.Equal("64", value);
        Assert.Equal(64, stats.GetMaxBuffer());
    }

    // ---- writer: file naming and splitting ----

    private (SoldeNiaWriter Writer, MWriterClass Inner, List<string> Completed) NewWriter()
    {
        var inner = new MWriterClass();
        // The stats service gets the same MWriterClass instance as the writer.
        var writer = new SoldeNiaWriter("mp4", "", "test", null, inner, new RecordingStatsService(inner), new SoldeNia.WPF.Shared.TimeSource.PCTimeSource());
        var completed = new List<string>();
        // FileCompleted may be raised off the test thread, so additions are locked.
        writer.FileCompleted += (_, f) => { lock (completed) completed.Add(f); };
        return (writer, inner, completed);
    }

    /// <summary>Writes the file through the writer, splits it to the next files and stops; each waits for the file it closes.</summary>
    private static async Task RecordAsync(SoldeNiaWriter writer, List<string> completed, string file, params string[] splits)
    {
        // The path factory returns the given file, so that is the name the writer starts with.
        await writer.StartAsync(() => file, new MLiveClass(), "mpeg4", "4M", default, 0, string.Empty);
        foreach (var split in splits)
        {
            // Each split must add one completed file, the one it closes, before the next split is
            // issued.
            var count = completed.Count;
            writer.Split(split);
            await CompletedAsync(completed, count + 1);
        }

        await writer.StopAsync();
        // Stopping closes the last file, so splits plus one files should be reported in total.
        await CompletedAsync(completed, splits.Length + 1);
    }

    private static async Task CompletedAsync(List<string> completed, int count)
    {
        // Up to 200 waits of 50 ms, ten seconds in all. On timeout the loop ends quietly and the
        // caller's assertions then fail.
        for (var i = 0; i < 200 && completed.Count < count; i++)
        {
            await Task.Delay(50);
        }
    }

    private string Touch(string name)
    {
        var path = Path.Combine(folder, name);
        // The writer reports this path as closed; creating it lets the rename be seen on disk.
        File.WriteAllBytes(path, new byte[8]);
        return path;
    }

    [Fact]
    public async Task AFirstSegmentLosesItsNumberWhenItCloses()
    {
        var (writer, _, completed) = NewWriter();
        var closed = Touch("dive_0001.mp4");

        await RecordAsync(writer, completed, closed);

        // dive_0001.mp4 with no later segment is renamed to dive.mp4, and the numbered file is
        // gone.
        var expected = Path.Combine(folder, "dive.mp4");
        Assert.Equal([expected], completed);
        Assert.True(File.Exists(expected));
        Assert.False(File.Exists(closed));
    }

    [Fact]
    public async Task ASplitSegmentIsRenumberedFromTheDoubledSuffix()
    {
        var (writer, inner, completed) = NewWriter();
        var first = Touch("first.mov");
        // Two splits: the segment closed at the second is number 1, which the writer wrote as _0002.
        var closed = Touch("dive_0002.mp4");

        // first.mov closes at the first split and is reported as it is. dive_0002.mp4 closes at
        // the second split and becomes dive_0001.mp4. after.mov closes on stop.
        await RecordAsync(writer, completed, first, closed, Path.Combine(folder, "after.mov"));

        inner.WriterNameGet(out var name);
        // The inner writer's name is the last path passed to Split.
        Assert.Equal(Path.Combine(folder, "after.mov"), name);
        var expected = Path.Combine(folder, "dive_0001.mp4");
        Assert.Equal([first, expected, Path.Combine(folder, "after.mov")], completed);
        Assert.True(File.Exists(expected));
    }

    [Fact]
    public async Task AFileWithoutASegmentNumberIsReportedAsItIs()
    {
        var (writer, _, completed) = NewWriter();
        var closed = Touch("dive.mov");

        await RecordAsync(writer, completed, closed);

        // A name without a _NNNN suffix is reported unchanged and left in place.
        Assert.Equal([closed], completed);
        Assert.True(File.Exists(closed));
    }

    [Fact]
    public async Task ASegmentIsNotRenamedOverAnExistingFile()
    {
        var (writer, _, completed) = NewWriter();
        var existing = Touch("dive.mp4");
        var closed = Touch("dive_0001.mp4");

        await RecordAsync(writer, completed, closed);

        // dive.mp4 already exists, so dive_0001.mp4 keeps its name and is reported as it is, and
        // neither file is overwritten.
        Assert.Equal([closed], completed);
        Assert.True(File.Exists(existing));
        Assert.True(File.Exists(closed));
    }

    [Fact]
    public void SplittingWithoutReevaluationKeepsThePathAndWithItAsksAgain()
    {
        var (writer, inner, _) = NewWriter();
        var calls = 0;
        // The factory counts its calls, so the number in the name shows how often the writer asked
        // for a path; SetPath asks once right away.
        writer.SetPath(() => Path.Combine(folder, $"dive{++calls}.mp4"));
        Assert.Equal(Path.Combine(folder, "dive1.mp4"), writer.Path);

        // With ReevaluateTagsOnSplit false, Split keeps the current path without asking the
        // factory, and the inner writer's name stays empty.
        writer.Split();
        Assert.Equal(Path.Combine(folder, "dive1.mp4"), writer.Path);
        inner.WriterNameGet(out var name);
        Assert.Equal(string.Empty, name);

        writer.ReevaluateTagsOnSplit = true;
        // Now Split calls the factory again, giving dive2.mp4, and passes that name to the inner
        // writer.
        writer.Split();
        Assert.Equal(Path.Combine(folder, "dive2.mp4"), writer.Path);
        inner.WriterNameGet(out name);
        Assert.Equal(Path.Combine(folder, "dive2.mp4"), name);
    }

    [Fact]
    public void ADiskFullEventIsPassedOn()
    {
        var (writer, _, _) = NewWriter();
        var full = false;
        writer.DiskFull += (_, _) => full = true;

        // DiskFull must be raised synchronously from the handler, since it is checked right after
        // the call.
        RaiseWriterEvent(writer, "SoldeNiaMultiTransportWriter_OnEventSafe", "disk-full", string.Empty);

        Assert.True(full);
    }

    /// <summary>
    /// A full disk is a condition the stand-in writer never meets (it writes nothing), so the
    /// handler the object attached to it is called with what the writer would pass.
    /// </summary>
    private static void RaiseWriterEvent(object target, string handler, string name, string param = "")
    {
        // Reflection finds the non-public instance handler by name. If no such handler exists,
        // GetMethod returns null and the Invoke below throws NullReferenceException.
        var method = target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Four arguments are passed: "0", the event name, its parameter, and null.
        method.Invoke(target, ["0", name, param, null]);
    }
}
