/*
 * Checks the stream outputs. SRTStreamer and SoldeNiaWebRTCOutput start and stop on an MLive
 * source, and each stores the properties set on it in its own way. StreamOutput starts only the
 * output selected through StreamOutputVM. The tests belong to the "EventLogService" collection,
 * which xUnit does not run in parallel with other tests of that collection, because each points
 * the static EventLogService.LogFile at its own temporary folder.
 */
using DravaFen.Features.Output;
using MPLATFORMLib;
using SoldeNia.WPF.Shared.EventLogs;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using Xunit;

namespace DravaFen.Tests;

[Collection("EventLogService")]
public class StreamingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// LogFile is static, so each test points it at its own folder before anything logs.
    /// </summary>
    public StreamingTests()
    {
        EventLogService.LogFile = Path.Combine(folder, "EventLog.txt");
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task TheSrtStreamerStartsAndStopsOnTheSource()
    {
        // The stand-in lists no encoders, so only mpeg4 is offered; an unknown encoder falls back to it.
        var srt = new SRTStreamer(0) { Encoder = "n265" };
        Assert.Equal(["mpeg4"], srt.Encoders);
        Assert.Equal("mpeg4", srt.Encoder);

        var states = new List<bool>();
        srt.IsStartedChanged += (_, s) => states.Add(s);
        // A "soldenia:" property is kept by the streamer and read back as set; an unknown name
        // reads back as null.
        srt.PropsSet("soldenia:address", "srt://127.0.0.1:9000");
        srt.PropsGet("soldenia:address", out var address);
        Assert.Equal("srt://127.0.0.1:9000", address);
        srt.PropsGet("unknown", out var unknown);
        Assert.Null(unknown);

        await srt.StartAsync(new MLiveClass());
        Assert.True(srt.IsStarted);
        await srt.StopAsync();

        // IsStartedChanged fires once per change: true on start, then false on stop.
        Assert.Equal([true, false], states);
    }

    [Fact]
    public async Task TheWebRtcOutputKeepsItsOwnPropsAndSendsTheRestToThePlugin()
    {
        var plugin = new MWebRTC_PluginClass();
        var output = new SoldeNiaWebRTCOutput(plugin, new ConsoleLogger()) { BitRate = 2500, Encoder = "gpu_h264" };
        var warnings = new List<string>();
        output.Warning += (_, w) => warnings.Add(w);

        // The prefix is matched regardless of case: it is set as "SoldeNia:" and read as
        // "soldenia:". Such properties stay on the output, while others such as enable_audio go to
        // the plugin.
        output.PropsSet("SoldeNia:address", "https://127.0.0.1/live/channel1");
        output.PropsSet("enable_audio", "true");
        output.PropsGet("soldenia:address", out var address);
        Assert.Equal("https://127.0.0.1/live/channel1", address);
        plugin.PropsGet("enable_audio", out var audio);
        Assert.Equal("true", audio);
        plugin.PropsGet("soldenia:address", out var notSent);
        Assert.Null(notSent);
        // An empty value for a soldenia property is refused with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => output.PropsSet("soldenia:audio", string.Empty));

        var source = new MLiveClass();
        await output.StartAsync(source);

        Assert.True(output.IsStarted);
        // Starting passes BitRate to the plugin as video_bitrate with a k suffix, so 2500 becomes
        // "2500k", and Encoder as video_encoder.
        plugin.PropsGet("video_bitrate", out var bitrate);
        Assert.Equal("2500k", bitrate);
        plugin.PropsGet("video_encoder", out var encoder);
        Assert.Equal("gpu_h264", encoder);
        // gpu_h264 under 5 Mbps is allowed but warned about.
        Assert.Single(warnings);

        await output.StopAsync();
        Assert.False(output.IsStarted);
    }

    [Fact]
    public async Task WithoutASourceTheWebRtcOutputDoesNotStart()
    {
        var output = new SoldeNiaWebRTCOutput(new MWebRTC_PluginClass(), new ConsoleLogger());

        // A null source is accepted without throwing; the output just stays stopped, and the unset
        // encoder reads "vp9".
        await output.StartAsync(null);

        Assert.False(output.IsStarted);
        Assert.Equal("vp9", output.Encoder);
    }

    [Fact]
    public async Task TheOutputChosenInTheStreamOutputViewIsTheOneThatStarts()
    {
        var webRtc = new SoldeNiaWebRTCOutput(new MWebRTC_PluginClass(), new ConsoleLogger());
        var srt = new SRTStreamer(0);
        var preview = new SoldeNiaPreview(1);
        // The preview is the selected input and both outputs are offered; the view model's
        // SelectedOutput decides which one StartAsync starts.
        var streamOutput = new StreamOutput(new IOutputStreamer[] { webRtc, srt }, new object[] { preview }) { SelectedInput = preview };
        var vm = new StreamOutputVM(streamOutput);
        var started = new TaskCompletionSource<bool>();
        // TrySetResult keeps only the first state change, and the wait below is bounded at five
        // seconds, so a missed start fails instead of hanging.
        srt.IsStartedChanged += (_, s) => started.TrySetResult(s);

        vm.SelectedOutput = srt;
        await streamOutput.StartAsync();

        Assert.True(await started.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(vm.IsStarted);
        Assert.False(webRtc.IsStarted);
        await streamOutput.StopAsync();
    }

    [Fact]
    public async Task StoppingWithNoOutputChosenDoesNothing()
    {
        var streamOutput = new StreamOutput(new IOutputStreamer[] { new SRTStreamer(0) }, new object[] { new SoldeNiaPreview(1) });

        // No output is selected and none was started, so StopAsync returns without error and
        // IsStarted stays false.
        await streamOutput.StopAsync();

        Assert.False(streamOutput.IsStarted);
    }
}
