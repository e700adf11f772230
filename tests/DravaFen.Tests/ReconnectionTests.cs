using System.Reflection;
using DravaFen.Features;
using DravaFen.Features.Channels;
using DravaFen.Features.Clients;
using DravaFen.Features.Reconnection;
using DravaFen.ViewModels;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.FenreRia.ViewModels;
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

    [Fact]
    public async Task AWebRTCInputWithoutASignalWaitsLongerBeforeAHardReset()
    {
        var input = new FenreRiaWebRTCInput(2);
        var hardReset = false;
        input.HardReset += (_, _) => hardReset = true;
        await input.StartAsync("http://127.0.0.1:9/room/live");
        try
        {
            // The first 3-second wait passes without a signal: the input tries again with a longer wait.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!hardReset && input.WaitForSignal <= TimeSpan.FromSeconds(3) && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            Assert.False(hardReset);
            Assert.Equal(TimeSpan.FromSeconds(4), input.WaitForSignal);
        }
        finally
        {
            await input.StopAsync();
        }
    }

    private sealed class InlineDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func) => func();

        public void Invoke(Action action) => action();
    }

    // Nothing is asked of the sources service here: the 15-second poll is never let run.
    private static readonly PresentationSourcesService Sources = NewSources();

    private static PresentationSourcesService NewSources()
    {
        var hub = new HubConnectionBuilder().WithUrl("http://127.0.0.1:9/ClientHub").Build();
        return new PresentationSourcesService(new MAPIService(new Uri("http://127.0.0.1:9/")), new PeerService(hub), new IdentityService(hub));
    }

    /// <summary>
    /// The presentation input as its settings file restores it (the constructor that needs no WPF
    /// resources), on a chosen presentation and channel unless told otherwise.
    /// </summary>
    private static PresentationInputVM Input(Channel channel, bool withPresentation = true) => new(1)
    {
        SelectedPresentation = withPresentation ? new PresentationSources { Presentation = new Presentation { Id = 4 }, Channels = [channel] } : null,
        Channel = channel,
    };

    private static Channel NewChannel(string key) => new() { Name = key, Output = new ChannelOutput { StreamKey = key } };

    // The input raises these when its stream input drops or comes back.
    private static void Raise(PresentationInputVM input, string name) =>
        ((EventHandler)typeof(PresentationInputVM).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(input))?.Invoke(input, EventArgs.Empty);

    [Fact]
    public void ADroppedInputReconnectsUntilItConnectsOrIsStopped()
    {
        var input = Input(NewChannel("key-1"));
        var service = new InputReconnectionService(input, Sources);
        var changes = new List<bool>();
        service.IsReconnectingChanged += (_, e) => changes.Add(e);
        try
        {
            Raise(input, "Disconnected");
            Assert.True(service.IsReconnecting);
            Raise(input, "Connected");
            Assert.False(service.IsReconnecting);

            // Only an input stopped outright ends the reconnection; one still starting does not.
            Raise(input, "Disconnected");
            input.IsStarted = null;
            Assert.True(service.IsReconnecting);
            input.IsStarted = false;
            Assert.False(service.IsReconnecting);
            Assert.Equal([true, false, true, false], changes);

            // Without a presentation and channel there is no stream to look for.
            var unchosen = Input(NewChannel("key-2"), withPresentation: false);
            var idle = new InputReconnectionService(unchosen, Sources);
            Raise(unchosen, "Disconnected");
            idle.StartReconnection();
            Assert.False(idle.IsReconnecting);
        }
        finally
        {
            service.StopReconnection();
        }
    }

    [Fact]
    public void TheOverallServiceListsEachReconnectingChannelOnce()
    {
        var shared = NewChannel("key-1");
        var a = Input(shared);
        var b = Input(shared);
        var c = Input(NewChannel("key-3"));
        var unchosen = Input(NewChannel("key-4"), withPresentation: false);
        InputReconnectionService[] services = [new(a, Sources), new(b, Sources), new(c, Sources), new(unchosen, Sources)];
        var multi = new MultiInputReconnectionService(services, new InlineDispatcher());
        try
        {
            multi.Start();

            // The later service for a channel takes the earlier one's place; an input without a
            // chosen channel does not reconnect.
            Assert.True(multi.IsReconnecting);
            Assert.Equal([services[1], services[2]], multi.ReconnectingInputs);

            Raise(b, "Connected");
            Raise(c, "Connected");
            Assert.Empty(multi.ReconnectingInputs);
            // The first service still reconnects though it is no longer listed.
            Assert.True(multi.IsReconnecting);

            multi.ShowAdditionalHelp = true;
            Raise(a, "Connected");
            Assert.False(multi.IsReconnecting);
            Assert.False(multi.ShowAdditionalHelp);
        }
        finally
        {
            foreach (var service in services)
                service.StopReconnection();
        }
    }
}
