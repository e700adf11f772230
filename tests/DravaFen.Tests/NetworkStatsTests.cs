using System.Net.NetworkInformation;
using SymeBex.FenreRia.Services;
using Xunit;

namespace DravaFen.Tests;

public class NetworkStatsTests
{
    [Fact]
    public async Task PingsOfTheLocalMachineGiveLatencyJitterAndNoLoss()
    {
        var stats = new NetworkStatsService { Server = "127.0.0.1:8088" };
        var run = stats.StartAsync();

        // The service pings every 2 seconds; jitter needs two samples.
        await WaitFor(() => stats.Jitter >= 0, TimeSpan.FromSeconds(15));
        stats.Stop();
        await run;

        Assert.True(stats.Latency >= 0);
        Assert.Equal(0, stats.PacketLoss);
        Assert.Equal(IPStatus.Unknown, stats.Status);
    }

    [Fact]
    public async Task FailedPingsCountAsLostAndAServerChangeClearsTheStatistics()
    {
        // An empty address fails on this machine without sending anything.
        var stats = new NetworkStatsService { Server = string.Empty };
        var statuses = new List<IPStatus>();
        stats.IPStatusChanged += (_, s) => statuses.Add(s);
        var run = stats.StartAsync();

        await WaitFor(() => stats.PacketLoss > 0, TimeSpan.FromSeconds(15));
        stats.Stop();
        await run;

        Assert.Equal(100, stats.PacketLoss);
        Assert.Contains(IPStatus.TimedOut, statuses);

        stats.Server = "127.0.0.1";
        Assert.Equal(-1, stats.Latency);
        Assert.Equal(-1, stats.Jitter);
        Assert.Equal(0, stats.PacketLoss);
    }

    [Fact]
    public async Task AFailedPingGivesNoLatencyOrJitter()
    {
        var stats = new NetworkStatsService { Server = string.Empty };
        var run = stats.StartAsync();

        await WaitFor(() => stats.PacketLoss > 0, TimeSpan.FromSeconds(15));
        stats.Stop();
        await run;

        Assert.Equal(-1, stats.Latency);
        Assert.Equal(-1, stats.Jitter);
    }

    private static async Task WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var end = DateTime.Now + timeout;
        while (!condition() && DateTime.Now < end)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }
}
