/*
 * Tests camera discovery, UDP relaying, saving and restoring a data input, and update checks.
 * Discovery gets its DNS-SD records from a swapped-in static query, so nothing is sent over
 * multicast. UDP sources talk to each other over free loopback ports, and a data input is written
 * to a JSON settings file and then read back into a fresh collection. Update checks go to an
 * HttpListener on a free loopback port. Static hooks (the resolver query and the default IoC
 * container) are replaced inside try blocks and put back in finally, so later tests see the
 * originals.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.SubCUI.Services;
using SymeBex.Zeroconf;
using Xunit;
using Zeroconf;

namespace DravaFen.Tests;

public class CommunicationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named temp
    /// folder, which Dispose deletes with everything in it.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "r5-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => folder.Delete(true);

    [Fact]
    public async Task TheBrowserMakesCamerasOfTheRayfinServicesItIsHanded()
    {
        // The answers a camera and a printer give on the link, handed to the Zeroconf
        // replacement instead of being asked for over multicast.
        var records = new List<ResourceRecord>
        {
            new PTRRecord { Name = "_services._dns-sd._udp.local", DomainName = "_SoldeNiaRayfin._tcp.local" },
            new PTRRecord { Name = "_services._dns-sd._udp.local", DomainName = "_http._tcp.local" },
            new PTRRecord { Name = "_SoldeNiaRayfin._tcp.local", DomainName = "cam1._SoldeNiaRayfin._tcp.local" },
            new SRVRecord { Name = "cam1._SoldeNiaRayfin._tcp.local", Target = "cam1.local", Port = 80 },
            new TXTRecord { Name = "cam1._SoldeNiaRayfin._tcp.local", Strings = { "Name=Rayfin", "Nickname=Deep One", "Version=4.9.0" } },
            new ARecord { Name = "cam1.local", Address = IPAddress.Parse("127.0.0.1") },
            new PTRRecord { Name = "_http._tcp.local", DomainName = "printer._http._tcp.local" },
            new SRVRecord { Name = "printer._http._tcp.local", Target = "printer.local", Port = 80 },
            new TXTRecord { Name = "printer._http._tcp.local", Strings = { "Name=Printer" } },
            new ARecord { Name = "printer.local", Address = IPAddress.Parse("127.0.0.2") },
        };
        // Query is static and shared by every caller, so the current delegate is kept here and put
        // back in the finally block.
        var query = ZeroconfResolver.Query;
        // A single answering source, the loopback address, carries all ten records at once.
        ZeroconfResolver.Query = _ => Task.FromResult(new List<(IPAddress Address, List<ResourceRecord> Records)> { (IPAddress.Loopback, records) });
        try
        {
            // Single succeeds only because the printer announces _http._tcp rather than the Rayfin
            // service type, so it is not turned into a camera.
            var camera = Assert.Single(await new OnoBrowser().GetCamerasAsync());

            Assert.Equal(("Rayfin", "Deep One", "4.9.0"), (camera.Name, camera.Nickname, camera.Version));
            // Cameras are reached on port 8888 whatever port the service announces.
            Assert.Equal(IPAddress.Loopback, camera.TCPAddress.Address);
            Assert.Equal(8888, camera.TCPAddress.Port);
        }
        finally
        {
            ZeroconfResolver.Query = query;
        }
    }

    [Fact]
    public async Task ANamedUdpSourceInTheDataCollectionRelaysWhatIsSentTo127001()
    {
        var relay = new DataRelayService();
        var collection = new DataIOCollectionVM(relay, 0);
        // Each communicator gets a UDP port found free between 40000 and 60000, so runs do not
        // collide on a fixed number.
        var sensor = new NamedUDPCommunicator("Sensor", await Ethernet.GetOpenUDPPortAsync(40000, 60000));
        Assert.True(await sensor.ConnectAsync());
        // Prepend and Append wrap every sent line, which is why the text expected below is "$",
        // then GPGGA,1, then CR LF.
        var output = new NamedUDPCommunicator("Output", await Ethernet.GetOpenUDPPortAsync(40000, 60000)) { Prepend = "$", Append = "\r\n" };
        Assert.True(await output.ConnectAsync());
        // The output's destination is the sensor's own port on loopback, so whatever it sends
        // arrives at the sensor.
        output.Address["IP"] = "127.0.0.1";
        output.Address["Port"] = sensor.Port.ToString();
        collection.Add(sensor);
        // This second Add of the same instance is what the single-entry check at the end
        // exercises.
        collection.Add(sensor);
        var received = new TaskCompletionSource<(object, string)>();
        // TrySetResult keeps a later repeat of the event from throwing on an already completed
        // source.
        relay.DataReceived += (s, e) => received.TrySetResult((s, e));
        try
        {
            await output.SendAsync("GPGGA,1");
            // Racing a 5 second delay makes a lost datagram fail the test instead of hanging it.
            var done = await Task.WhenAny(received.Task, Task.Delay(5000));

            Assert.Same(received.Task, done);
            var (source, text) = await received.Task;
            Assert.Same(sensor, source);
            Assert.Equal("$GPGGA,1\r\n", text);
            // Lists show and find the source by its name, and it is listed once.
            Assert.Equal("Sensor", Assert.Single(collection.Communicators).ToString());
        }
        finally
        {
            // Both sockets are closed even when an assertion fails, so their ports are released.
            await sensor.DisconnectAsync();
            await output.DisconnectAsync();
        }
    }

    [Fact]
    public async Task ADataInputAddedThroughTheWizardIsKeptInTheSettingsAndRestored()
    {
        var port = await Ethernet.GetOpenUDPPortAsync(40000, 60000);
        // The wizard's Name and Address become the name and port of the communicator it creates,
        // as the check on the restored input at the end shows.
        var wizard = new DataWizardService(new DataIOCollectionVM(new DataRelayService(), 0), null, "Input") { Name = "GPS" };
        wizard.Address["Port"] = port.ToString();
        var added = await wizard.AddAsync(new(typeof(NamedUDPCommunicator), "UDP", null));
        Assert.True(added.IsConnected);
        Assert.Same(added, Assert.Single(wizard.Collection.Communicators));
        // Disconnecting before saving frees the port for the restored input, which uses the same
        // number and is expected to be connected.
        await added.DisconnectAsync();
        var file = new FileInfo(Path.Combine(folder.FullName, "settings.json"));
        var saving = new SettingsService();
        saving.Register(wizard.Collection);
        saving.Save(new JSONFileCRUD(file));

        // A new JSONFileCRUD loads the file from disk, so the restore sees only what Save actually
        // wrote.
        var crud = new JSONFileCRUD(file);
        crud.Load();
        var restored = new DataIOCollectionVM(new DataRelayService(), 0);
        var loading = new SettingsService();
        loading.Register(restored);
        await loading.LoadAsync(crud);

        var input = Assert.IsType<NamedUDPCommunicator>(Assert.Single(restored.Communicators));
        // The connection state is read before disconnecting and compared only after the socket is
        // released.
        var connected = input.IsConnected;
        await input.DisconnectAsync();
        Assert.Equal(("GPS", port, true), (input.Name, input.Port, connected));
        Assert.Single(restored.Inputs);
    }

    [Fact]
    public async Task TheUpdateCheckAsksTheServerInTheSettings()
    {
        var port = Loopback.FreePort();
        var server = $"http://127.0.0.1:{port}/";
        // Paths the local server answers: the dated path returns its link inside quotes, the plain
        // one returns it bare.
        var links = new Dictionary<string, string>
        {
            ["/api/getlinktolatest/dravafen"] = $"{server}files/DravaFen-7.16.0.12-Beta.msi",
            ["/api/v2/getlinktolatestbefore/dravafen/2025-01-31"] = $"\"{server}files/DravaFen-7.15.0.3-Beta.msi\"",
        };
        using var http = new HttpListener();
        http.Prefixes.Add(server);
        http.Start();
        // Serves requests until the listener stops; GetContextAsync then throws and the loop
        // returns.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await http.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Any unknown path, such as the one for the container "nothing", gets 404 with a
                // "not found" body.
                var found = links.TryGetValue(context.Request.Url.AbsolutePath, out var link);
                context.Response.StatusCode = found ? 200 : 404;
                var body = Encoding.UTF8.GetBytes(link ?? "not found");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var settings = new SubCXDoc(Path.Combine(folder.FullName, "DravaFen.xml"), false);
        settings.Update("UpdateServer", server, null, true);
        // UpdateService is given no settings object, so the server address can reach it only
        // through this registration in the default container.
        SimpleIoc.Default.Register<ISettingsService>(() => settings);
        try
        {
            var updates = new UpdateService("dravafen", "7.15.0.3-Beta", null);
            Assert.True(await updates.IsUpdateAvailableAsync());
            // The latest version reported is the one named in the file of the returned link.
            Assert.Equal("7.16.0.12-Beta", (await updates.GetLatestVersionAsync()).ToString());

            // Within the maintenance period nothing newer than the running build was released.
            Assert.False(await updates.IsUpdateAvailableAsync(new DateTime(2025, 1, 31)));

            // A container the server does not know: the answer is unknown and the failure reported.
            var unknown = new UpdateService("nothing", "7.15.0.3", null);
            string failed = null;
            unknown.VersionCheckFailed += (_, e) => failed = e;
            // A 404 gives null rather than false, and VersionCheckFailed carries the address that
            // was asked.
            Assert.Null(await unknown.IsUpdateAvailableAsync());
            Assert.Equal($"{server}api/getlinktolatest/nothing", failed);
        }
        finally
        {
            // The default container is static, so the registration is removed for later tests;
            // stopping the listener also ends the serving loop.
            SimpleIoc.Default.Unregister<ISettingsService>();
            http.Stop();
        }
    }

    [Fact]
    public void VersionsParseFromTextAndCompareByTheirNumbers()
    {
        // Text around the number is skipped; the four parts map to Major, Minor, Revision and
        // Build in that order, and the -Beta suffix sets the stage.
        Assert.True(SoldeNiaVersion.TryParse("DravaFen 7.15.0.1234-Beta", out var beta));
        Assert.Equal((7, 15, 0, 1234, DeploymentEnvironments.Beta), (beta.Major, beta.Minor, beta.Revision, beta.Build, beta.Environment));
        // Missing parts read as zero, and a version with no suffix counts as Release.
        Assert.True(SoldeNiaVersion.TryParse("v4.9", out var release));
        Assert.Equal(("4.9.0.0", DeploymentEnvironments.Release), (release.ToString(), release.Environment));
        // An unknown suffix such as -nightly still parses, but its stage is Undetected.
        Assert.True(SoldeNiaVersion.TryParse("4.9.0.1-nightly", out var unlabelled));
        Assert.Equal(DeploymentEnvironments.Undetected, unlabelled.Environment);
        // Text with no number fails the parse and leaves the out value null.
        Assert.False(SoldeNiaVersion.TryParse("DEVELOPMENT VERSION", out var none));
        Assert.Null(none);

        // The stage does not count; each part outranks the ones after it; anything beats null.
        Assert.True(new SoldeNiaVersion(4, 7, 0, DeploymentEnvironments.Beta) == new SoldeNiaVersion(4, 7, 0, DeploymentEnvironments.Release));
        // Minor 10 outranks minor 9 however large the later parts are, so each part is compared as
        // a number, not as text.
        Assert.True(new SoldeNiaVersion(4, 10, 0, DeploymentEnvironments.Release) > new SoldeNiaVersion(4, 9, 99999, 99999, DeploymentEnvironments.Release));
        // The fifth constructor argument alone makes the left version the greater one.
        Assert.True(new SoldeNiaVersion(4, 5, 0, DeploymentEnvironments.Release, 2) > new SoldeNiaVersion(4, 5, 0, DeploymentEnvironments.Release));
        Assert.True(release.CompareTo(null) > 0 && null < release);
    }

    [Fact]
    public void TheLatestFileIsTheOneWhoseNameHoldsTheHighestVersion()
    {
        FileInfo Write(string name)
        {
            var file = new FileInfo(Path.Combine(folder.FullName, name));
            File.WriteAllText(file.FullName, name);
            return file;
        }

        var update = Write("update.zip");
        // As text, 4.10 sorts before 4.9, so picking rayfinrom-4.10.0.0.zip shows the names are
        // compared by their numbers.
        var older = Write("rayfinrom-4.9.0.1.zip");
        var newest = Write("rayfinrom-4.10.0.0.zip");

        Assert.Equal(newest.Name, UpdateService.GetLatestVersion(new[] { older, update, newest }).Name);
        // A name without a version still counts when it is all there is.
        Assert.Equal(update.Name, UpdateService.GetLatestVersion(new[] { update }).Name);
        // An empty list gives null.
        Assert.Null(UpdateService.GetLatestVersion(Array.Empty<FileInfo>()));
    }
}
