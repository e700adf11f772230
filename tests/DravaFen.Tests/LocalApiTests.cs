using System.Net;
using System.Net.Sockets;
using DravaFen.Features.LocalAPI;
using EmbedIO;
using EmbedIO.WebApi;
using Xunit;

namespace DravaFen.Tests;

public class LocalApiTests
{
    [Fact]
    public async Task TheAdbApiRefusesAnAddressWithShellCharacters()
    {
        // The server as ViewModelLocator.StartAdbServer builds it, on a free port of this machine.
        var port = Loopback.FreePort();
        using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        server.WithCors("*", "*", "*").WithLocalSessionManager().WithWebApi("/api/adb", m => m.WithController(() => new AdbController()));
        _ = server.RunAsync();

        using var client = new HttpClient();
        var refused = await client.GetAsync($"http://127.0.0.1:{port}/api/adb/kill/1.2.3.4;reboot");
        var unknown = await client.GetAsync($"http://127.0.0.1:{port}/api/adb/restart/1.2.3.4");

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Address is invalid.", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
