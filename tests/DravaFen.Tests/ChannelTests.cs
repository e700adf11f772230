/*
 * Tests drive the channel, identity and profile features against fake peers on this machine: an
 * HttpListener upgraded to a WebSocket plays the SignalR hub, and an EmbedIO server hosts the
 * profile REST controller. For each hub test ServeHubAsync is started before connection.StartAsync
 * and awaited after it, because the listener must already be waiting for the client's upgrade
 * request. The hub helper answers the handshake and puts every invocation of one target into a
 * BlockingCollection, which the test drains with timeouts. Profile tests keep their data in
 * profiles.json inside a temporary folder; xUnit builds a new class instance for each test, so
 * each test gets its own folder, deleted again in Dispose.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DravaFen.Features.Channels;
using DravaFen.Features.Clients;
using DravaFen.Features.LocalAPI;
using EmbedIO;
using EmbedIO.WebApi;
using DravaFen.Features.Profiles;
using DravaFen.ViewModels;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Dispatch;
using Xunit;

namespace DravaFen.Tests;

public class ChannelTests : IDisposable
{
    /// <summary>
    /// SignalR's JSON protocol ends every message with the record separator 0x1E; SendAsync appends
    /// it, and the receive loop splits on it.
    /// </summary>
    private const char Separator = '\u001e';

    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("channels");

    public void Dispose() => folder.Delete(true);

    /// <summary>
    /// Whatever the controller hands to the dispatcher runs at once on the calling thread,
    /// SignalR's receive thread here, so no WPF dispatcher or message loop is needed.
    /// </summary>
    private sealed class InlineDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func) => func();

        public void Invoke(Action action) => action();
    }

    /// <summary>
    /// Two channels as ViewModelLocator.Init builds them: a name and a stream output each. The
    /// outputs have no presentations yet, and nothing in these tests is saved.
    /// </summary>
    private static (ChannelService, ChannelNameVM[]) TwoChannels()
    {
        ChannelNameVM[] names = [new(1) { ChannelName = "Bow" }, new(2) { ChannelName = "Stern" }];
        return (new ChannelService(2, names, [new SoldeNiaMultiStreamingVM(1), new SoldeNiaMultiStreamingVM(2)], null), names);
    }

    /// <summary>
    /// Each call sends one whole text frame holding exactly one terminated hub message.
    /// </summary>
    private static Task SendAsync(WebSocket socket, string message)
        => socket.SendAsync(Encoding.UTF8.GetBytes(message + Separator), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// The hub's side of the SignalR JSON protocol over a WebSocket on 127.0.0.1: it answers the
    /// handshake and collects what the station invokes on the target (Post unless named).
    /// </summary>
    private static async Task<(WebSocket, BlockingCollection<JsonElement>)> ServeHubAsync(HttpListener http, string target = "Post")
    {
        var posts = new BlockingCollection<JsonElement>();
        // Waits for the next HTTP request and upgrades it, so exactly one client connection is
        // served per call.
        var socket = (await http.GetContextAsync().ContinueWith(async c => await c.Result.AcceptWebSocketAsync(null)).Unwrap()).WebSocket;
        // The receive loop is not awaited; it runs until the socket is no longer open.
        _ = Task.Run(async () =>
        {
            var buffer = new byte[65536];
            var text = new StringBuilder();
            var handshaken = false;
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, CancellationToken.None);
                text.Append(Encoding.UTF8.GetString(buffer, 0, read.Count));
                var messages = text.ToString().Split(Separator);
                text.Clear().Append(messages[^1]);
                foreach (var message in messages[..^1])
                {
                    // The first complete message is the client's handshake request; an empty JSON
                    // object is SignalR's handshake reply meaning success.
                    if (!handshaken)
                    {
                        handshaken = true;
                        await SendAsync(socket, "{}");
                        continue;
                    }

                    var json = JsonDocument.Parse(message).RootElement;
                    // Pings and other messages without a matching target are skipped; Clone makes
                    // the arguments independent of the parsed document.
                    if (json.TryGetProperty("target", out var invoked) && invoked.GetString() == target)
                        posts.Add(json.GetProperty("arguments").Clone());
                }
            }
        });
        return (socket, posts);
    }

    [Fact]
    public async Task ChannelRequestsFromTheHubAreAnsweredThroughTheChannelController()
    {
        var port = Loopback.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var (channels, names) = TwoChannels();
        // SkipNegotiation with the WebSockets transport connects straight to the socket without
        // the negotiate request, so the listener only has to accept the upgrade.
        var connection = new HubConnectionBuilder()
            .WithUrl($"http://127.0.0.1:{port}/clienthub", HttpTransportType.WebSockets, o => o.SkipNegotiation = true)
            .Build();
        // Built before StartAsync so whatever handlers it sets on the connection exist before the
        // first invocation arrives.
        _ = new ChannelController(channels, connection, new HubService(connection), new InlineDispatcher(), names);

        var serving = ServeHubAsync(http);
        await connection.StartAsync();
        var (socket, posts) = await serving;
        // Type 1 is a SignalR invocation; with no invocationId the client sends no completion
        // back, and each argument pairs the asking peer id (item1) with the payload (item2).
        foreach (var invocation in new[] {
            """{"type":1,"target":"GetChannels","arguments":["peer-1"]}""",
            // Channel 2 asks for a presentation the station does not have.
            """{"type":1,"target":"PostApplySettings","arguments":[{"item1":"peer-2","item2":{"index":1,"name":"Renamed","presentationId":99,"output":{"server":{"name":"EU"}}}}]}""",
            """{"type":1,"target":"PostUpdateInputName","arguments":[{"item1":"peer-3","item2":{"item1":5,"item2":"Nowhere"}}]}""",
            """{"type":1,"target":"PostUpdateInputName","arguments":[{"item1":"peer-3","item2":{"item1":0,"item2":"Port"}}]}""" })
            await SendAsync(socket, invocation);

        // Answers arrive on the one socket in send order, so the channel list is taken first and
        // the apply answer second; only these two Post calls are read.
        Assert.True(posts.TryTake(out var listed, TimeSpan.FromSeconds(10)));
        Assert.Equal("peer-1", listed[0].GetString());
        Assert.Equal("Channels", listed[1].GetString());
        Assert.Equal(["Bow", "Stern"], listed[2].EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.All(listed[2].EnumerateArray(), c => Assert.False(c.GetProperty("output").GetProperty("isStreaming").GetBoolean()));

        // The failed apply is still answered with the channel's index, and changed nothing.
        Assert.True(posts.TryTake(out var applied, TimeSpan.FromSeconds(10)));
        // JsonElement.ToString gives the raw text of a number and the value of a string, so 1 and
        // "1" both compare as "1".
        Assert.Equal(["peer-2", "Index", "1"], applied.EnumerateArray().Select(a => a.ToString()));
        Assert.Equal("Stern", names[1].ChannelName);

        // A rename reaches the named channel only; an index out of range is ignored.
        for (var i = 0; i < 50 && names[0].ChannelName != "Port"; i++)
            await Task.Delay(100);
        Assert.Equal("Port", names[0].ChannelName);
        // Index 5 changed no channel and channel 1 kept its name.
        Assert.Equal(["Port", "Stern"], channels.GetChannels().Select(c => c.Name));
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task TheDataRoutingHubIsAnsweredWithTheReceivingIdentityOnlyOnceItIsSet()
    {
        var port = Loopback.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var connection = new HubConnectionBuilder()
            .WithUrl($"http://127.0.0.1:{port}/controllerhub", HttpTransportType.WebSockets, o => o.SkipNegotiation = true)
            .Build();
        // As ViewModelLocator.Features: the receive connection answers with DataRoutingVM.RawValue,
        // which the presentation input sets to the id of the presentation it receives.
        var routing = new SymeBex.ViewModels.DataRoutingVM(0);
        // The identity is read through the delegate at request time, so setting RawValue later
        // changes what is sent.
        _ = new DravaFen.Features.DataRouting.DataIdentityController(connection, () => (string)routing.RawValue!);

        var serving = ServeHubAsync(http, "RegisterIdentity");
        await connection.StartAsync();
        var (socket, identities) = await serving;
        await SendAsync(socket, """{"type":1,"target":"GetIdentity","arguments":[]}""");
        // While RawValue is unset, a GetIdentity request must yield no RegisterIdentity call
        // within one second.
        Assert.False(identities.TryTake(out _, TimeSpan.FromSeconds(1)));
        routing.RawValue = "42";
        await SendAsync(socket, """{"type":1,"target":"GetIdentity","arguments":[]}""");

        Assert.True(identities.TryTake(out var registered, TimeSpan.FromSeconds(10)));
        // The first argument is one object carrying the identity type and the presentation id set
        // above.
        Assert.Equal(("DataRouting", "42"), (registered[0].GetProperty("Type").GetString(), registered[0].GetProperty("Presentation").GetString()));
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task AProfileWhoseChannelsCannotStartReportsThemOneBasedAndIsStillRecordedAsLast()
    {
        var file = new FileInfo(Path.Combine(folder.FullName, "profiles.json"));
        // Only this instance writes the profile; the service gets its own CRUD over the same file,
        // so it sees the profile through what was written there.
        var crud = new AutoIncrementCRUD<Profile>(file);
        // Presentation ids 7 and 8 belong to no output, so neither channel can start.
        crud.Create(new Profile { Name = "Dive", Channels = [new() { Index = 0, PresentationId = 7 }, new() { Index = 1, PresentationId = 8 }] });
        var (channels, _) = TwoChannels();
        // The progress display is WPF's; the service goes on without it.
        var profiles = new ProfileService(channels, new AutoIncrementCRUD<Profile>(file), null, 2);

        var saved = Assert.Single(profiles.GetProfiles());
        // Assert.ThrowsAsync checks the exact type, so the service must throw a plain Exception,
        // not a subclass.
        var failed = await Assert.ThrowsAsync<Exception>(() => profiles.ExecuteProfileAsync(saved));

        // Channel indexes 0 and 1 are reported one-based as 1 and 2.
        Assert.Equal("Channels (1, 2) failed to start, please check channel settings.", failed.Message);
        var state = profiles.GetProfileState();
        Assert.False(state.IsExecutingProfile);
        // Even after the failure the profile's id is stored as the last executed one, and
        // execution is no longer in progress.
        Assert.Equal(saved.Id, state.LastExecutedProfile.Item1);
        Assert.Equal("Dive", Assert.Single(state.Profiles).Name);
    }

    [Fact]
    public async Task AProfileSavedThroughTheProfileApiIsReadBackAndAnUnknownOneIsRefused()
    {
        // The profile server as ViewModelLocator.StartProfileAPI builds it, on a free port of this machine.
        var crud = new AutoIncrementCRUD<Profile>(new FileInfo(Path.Combine(folder.FullName, "profiles.json")));
        var (channels, _) = TwoChannels();
        var profiles = new ProfileService(channels, crud, null, 2);
        var url = $"http://127.0.0.1:{Loopback.FreePort()}";
        // HttpListenerMode.EmbedIO uses EmbedIO's own listener instead of System.Net.HttpListener.
        using var server = new WebServer(o => o.WithUrlPrefix(url).WithMode(HttpListenerMode.EmbedIO));
        server.WithCors("*", "*", "*").WithLocalSessionManager()
            .WithWebApi("/api/profile", m => m.WithController(() => new RestProfileController(profiles, crud, null, channels)));
        // Not awaited; the server keeps serving until it is disposed at the end of the test.
        _ = server.RunAsync();
        using var client = new HttpClient();

        // StringContent sends the JSON as text/plain; the controller still accepts it, as the OK
        // status shows.
        var created = await client.PostAsync($"{url}/api/profile/create", new StringContent("{\"Name\":\"Survey\",\"Channels\":[]}"));
        var all = JsonDocument.Parse(await client.GetStringAsync($"{url}/api/profile/getallsimple")).RootElement;
        var unknown = await client.GetAsync($"{url}/api/profile/start/99");
        var badDelete = await client.PostAsync($"{url}/api/profile/delete", new StringContent("{}"));

        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The simple list is a JSON object with one property per profile, its value the profile's
        // name.
        Assert.Equal("Survey", Assert.Single(all.EnumerateObject()).Value.GetString());
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // An id never created is refused with 400 and a plain-text message.
        Assert.Equal("Profile id is invalid.", await unknown.Content.ReadAsStringAsync());
        // A delete body without any profile data is refused with 400 as well.
        Assert.Equal(HttpStatusCode.BadRequest, badDelete.StatusCode);
    }
}
