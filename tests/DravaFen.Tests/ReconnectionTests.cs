using System.Reflection;
using DravaFen.Features.Reconnection;
using SymeBex.FenreRia.Models;
using Xunit;

namespace DravaFen.Tests;

public class ReconnectionTests
{
    [Fact]
    public void TheDropoutCounterCountsEachLostSignalUntilReset()
    {
        var input = new FenreRiaWebRTCInput(1);
        var counter = new DropoutCounter(input);
        // The SDK reports events through this handler; the stand-in raises none, so the test hands them in.
        var onEvent = typeof(FenreRiaWebRTCInput).GetMethod("FenreRiaSource_OnEventSafe", BindingFlags.NonPublic | BindingFlags.Instance)!;
        void Raise(string name, string param) => onEvent.Invoke(input, ["", name, param, null]);

        Raise("no_signal", "true");
        Raise("no_signal", "false");
        Raise("no_signal", "true");
        Raise("no_signal", "true");
        Raise("format_changed", "1920x1080");

        // Every lost signal counts, also one following another without a signal in between.
        Assert.Equal(3, counter.Dropouts);
        counter.ResetDropoutCmd.Execute(null);
        Assert.Equal(0, counter.Dropouts);
    }
}
