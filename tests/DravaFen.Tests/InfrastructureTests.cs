/*
 * Checks infrastructure services. Settings are written to a JSON file and read back by type and
 * key, and unknown entries are kept. An auto-incrementing JSON store is used, savable properties
 * are kept in an XML file, a UDP listener receives on loopback, licence selection is tried without
 * a licence, and a matcher extracts fields from text lines. Settings flow from
 * SettingsService.Register to Save through one JSONFileCRUD. They come back through a second
 * JSONFileCRUD, whose Load must run before SettingsService.LoadAsync applies the stored values to
 * the registered objects. Each test instance works in its own temporary folder, which Dispose
 * removes recursively.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using Xunit;

namespace DravaFen.Tests;

public class InfrastructureTests : IDisposable
{
    /// <summary>
    /// The GUID in the name gives every test instance its own folder.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h5a-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => folder.Delete(true);

    /// <summary>A settings object as the view models write them: a key, stored values and one that is not stored.</summary>
    public class ChannelSetting : ISetting
    {
        /// <summary>
        /// This lets the JSON deserializer build instances through the id, the same value the tests
        /// use as the primary key.
        /// </summary>
        [JsonConstructor]
        public ChannelSetting(int id) => Id = id;

        /// <summary>
        /// The key is what matches a stored entry to a registered object of the same type.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        public string Name { get; set; }

        public int Bitrate { get; set; }

        /// <summary>
        /// Live is not written to the file, so after loading it takes the clone's null value, as
        /// the first test asserts.
        /// </summary>
        [JsonIgnore]
        public string Live { get; set; }

        /// <summary>
        /// Fail is checked on the object that receives the values, not on the clone. A registered
        /// object set to fail therefore throws whatever the file holds.
        /// </summary>
        public bool Fail { get; set; }

        /// <summary>
        /// It receives the deserialized copy and copies its values across. An exception thrown here
        /// is what SettingsService reports through ApplySettingsError.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var c = (ChannelSetting)clone;
            if (Fail)
            {
                throw new InvalidOperationException("bad value");
            }

            Name = c.Name;
            Bitrate = c.Bitrate;
            Live = c.Live;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The test reads values back from a new instance without any save call, so each change made
    /// through Set reaches the XML document.
    /// </summary>
    public class OverlaySettings : SavableObject
    {
        /// <summary>
        /// This default is used until LoadSettingsAsync replaces it with a stored value.
        /// </summary>
        private string anchor = "Top-Left";
        private int x;

        public OverlaySettings(SubCXDoc doc, string id) : base(doc, id, null, false)
        {
        }

        [Savable]
        public string Anchor { get => anchor; set => Set(ref anchor, value); }

        /// <summary>
        /// The value is stored under XOffset, not X. The full key is the object id and this name
        /// joined by a backslash, as the last assertion reads it.
        /// </summary>
        [Savable("XOffset")]
        public int X { get => x; set => Set(ref x, value); }
    }

    /// <summary>
    /// This is a property, so each use builds a new FileInfo for the same path.
    /// </summary>
    private FileInfo SettingsFile => new(Path.Combine(folder.FullName, "Settings", "settings.json"));

    [Fact]
    public async Task RegisteredSettingsComeBackFromTheSettingsFileByTypeAndKey()
    {
        var saving = new SettingsService();
        saving.Register(new ChannelSetting(1) { Name = "Port", Bitrate = 4000, Live = "not stored" });
        saving.Register(new ChannelSetting(2) { Name = "Starboard", Bitrate = 8000 });
        saving.Save(new JSONFileCRUD(SettingsFile));

        var crud = new JSONFileCRUD(SettingsFile);
        // Load has to run before LoadAsync so that the CRUD holds the entries to apply.
        crud.Load();
        var loading = new SettingsService();
        var second = new ChannelSetting(2);
        var first = new ChannelSetting(1);
        var third = new ChannelSetting(3) { Name = "unchanged" };
        // The objects are registered in a different order, plus an id the file lacks, which shows
        // the match is by key and not by position.
        loading.Register(second);
        loading.Register(first);
        loading.Register(third);
        await loading.LoadAsync(crud);

        // Live was not stored, so applying the clone overwrites it with null.
        Assert.Equal(("Port", 4000, (string)null), (first.Name, first.Bitrate, first.Live));
        Assert.Equal(("Starboard", 8000), (second.Name, second.Bitrate));
        // The file has no entry for id 3, so that object keeps its own value.
        Assert.Equal("unchanged", third.Name);
    }

    [Fact]
    public async Task ASettingThatFailsToApplyIsReportedAndTheOthersStillLoad()
    {
        var saving = new SettingsService();
        saving.Register(new ChannelSetting(1) { Name = "A" });
        saving.Register(new ChannelSetting(2) { Name = "B" });
        saving.Save(new JSONFileCRUD(SettingsFile));

        var crud = new JSONFileCRUD(SettingsFile);
        crud.Load();
        var loading = new SettingsService();
        var errors = new List<string>();
        loading.ApplySettingsError += (_, e) => errors.Add(e);
        var failing = new ChannelSetting(1) { Fail = true };
        var fine = new ChannelSetting(2);
        loading.Register(failing);
        loading.Register(fine);
        await loading.LoadAsync(crud);

        // One error is raised for id 1, and loading still went on to apply id 2.
        Assert.Single(errors);
        Assert.Contains("bad value", errors[0]);
        Assert.Equal("B", fine.Name);
    }

    [Fact]
    public void EntriesOfUnknownTypesSurviveASaveAndIgnoredTypesAreDropped()
    {
        Directory.CreateDirectory(SettingsFile.DirectoryName);
        File.WriteAllText(SettingsFile.FullName,
            """
            [
              { "Type": "Gone.Namespace.OldVM, Gone", "Value": { "Id": 7, "Kept": true } },
              { "Type": "Old.Removed.Service, Old", "Value": { "Id": 1 } }
            ]
            """);
        // The resolver is asked once per type name. Ignore drops the entry; Continue leaves an
        // unresolved entry as it is.
        var crud = new JSONFileCRUD(SettingsFile, name => name.StartsWith("Old.Removed.Service") ? JSONFileCRUD.TypeResolveResult.Ignore() : JSONFileCRUD.TypeResolveResult.Continue());
        crud.Load();
        // Neither type name resolves to a loaded type, so ReadAll returns nothing.
        Assert.Empty(crud.ReadAll());

        // Update rewrites the file: the OldVM entry is written back with its fields, and the
        // ignored entry is gone.
        crud.Update(new ChannelSetting(5) { Name = "new" });

        var text = File.ReadAllText(SettingsFile.FullName);
        Assert.Contains("Gone.Namespace.OldVM", text);
        Assert.Contains("\"Kept\": true", text);
        Assert.DoesNotContain("Old.Removed.Service", text);
        Assert.Contains("\"new\"", text);
    }

    [Fact]
    public void ABrokenSettingsFileThrowsOnLoad()
    {
        Directory.CreateDirectory(SettingsFile.DirectoryName);
        File.WriteAllText(SettingsFile.FullName, "{ not a list");
        // Text that is not a JSON list makes Load throw a JsonException or a subtype of it.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => new JSONFileCRUD(SettingsFile).Load());
    }

    public class Item
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string Name { get; set; }
    }

    [Fact]
    public void AutoIncrementStoreGivesNewKeysAndKeepsItsListInTheFile()
    {
        var file = new FileInfo(Path.Combine(folder.FullName, "profiles.json"));
        var crud = new AutoIncrementCRUD<Item>(file);
        var a = new Item { Name = "a" };
        var b = new Item { Name = "b" };
        // Keys start at 1, so a gets 1 and b gets 2.
        crud.Create(a);
        crud.Create(b);
        // Deleting 1 does not free that key for reuse: c later gets 3, as the final list shows.
        crud.Delete(a.Id);
        crud.Update(new Item { Id = b.Id, Name = "b2" });
        crud.Create(new Item { Name = "c" });

        // A new store on the same file sees every change, so each operation was written to the
        // file.
        var reread = new AutoIncrementCRUD<Item>(file).ReadAll().ToList();
        Assert.Equal(new[] { (2, "b2"), (3, "c") }, reread.Select(i => (i.Id, i.Name)));
    }

    [Fact]
    public async Task SavablePropertiesRoundTripThroughTheXmlSettingsFile()
    {
        var path = Path.Combine(folder.FullName, "Overlay1.xml");
        var saved = new OverlaySettings(new SubCXDoc(path, false), "Overlay001");
        saved.Anchor = "Bottom-Right";
        saved.X = 42;

        var loaded = new OverlaySettings(new SubCXDoc(path, false), "Overlay001");
        await loaded.LoadSettingsAsync();

        Assert.Equal(("Bottom-Right", 42), (loaded.Anchor, loaded.X));
        // TryLoad reads the raw value at "Overlay001\XOffset", which shows that the attribute's
        // name is the key used in the file.
        Assert.True(new SubCXDoc(path, false).TryLoad<int>("Overlay001\\XOffset", out var stored) && stored == 42);
    }

    [Fact]
    public async Task TheUdpListenerReceivesADatagramSentTo127001()
    {
        int port;
        // Binding to port 0 and then closing leaves a port number that was free a moment ago.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        var listener = new SubCUDPListener(port);
        var received = new TaskCompletionSource<(IPEndPoint remote, string data)>();
        listener.DataReceived += (_, e) => received.TrySetResult(e);
        // The task keeps running until Stop is called, and IsStarted is already true when
        // StartAsync returns it.
        var listening = listener.StartAsync();
        Assert.True(listener.IsStarted);

        using var sender = new UdpClient();
        var bytes = Encoding.UTF8.GetBytes("$PSOL,12.5,3");
        await sender.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));

        // The five-second limit makes a lost datagram fail the test instead of hanging it.
        var done = await Task.WhenAny(received.Task, Task.Delay(5000));
        listener.Stop();
        // This waits up to two seconds for the receive loop to end after Stop.
        await Task.WhenAny(listening, Task.Delay(2000));

        Assert.Same(received.Task, done);
        Assert.Equal("$PSOL,12.5,3", received.Task.Result.data);
        Assert.Equal(IPAddress.Loopback, received.Task.Result.remote.Address);
        Assert.False(listener.IsStarted);
    }

    [Fact]
    public void WithoutALicenceNothingIsValidAndNothingCanBeSelected()
    {
        var service = new LicenseService(trackLicenseTask: true, new[] { 1001, 1002 });

        Assert.Empty(service.ValidLicenses);
        Assert.Null(service.SelectedLicense);
        Assert.False(service.HasValidEdgeLicense());
        // A licence that is not among ValidLicenses throws ArgumentException and leaves the
        // selection null.
        Assert.Throws<ArgumentException>(() => service.SelectLicense(new License { ProductCode = 1001, NumberOfChannels = 4 }));
        Assert.Null(service.SelectedLicense);
    }

    [Fact]
    public void TheMatcherPicksFieldsOfMatchingLinesAndRejectsOthers()
    {
        // Fields are split on commas, with the header at index 0. For
        // "$GPGGA,120000,5123.4,N,00012.3,W", {2} is 5123.4 and {4} is 00012.3.
        var matcher = new Matcher { HeaderToMatch = "$GPGGA", Format = "{2},{4}" };
        var results = new List<string>();
        matcher.MatchUpdated += (_, e) => results.Add(e);

        Assert.Equal("5123.4,00012.3", matcher.Parse("$GPGGA,120000,5123.4,N,00012.3,W"));
        // A line with another header gives an empty string and raises no MatchUpdated, as the
        // final list shows.
        Assert.Equal(string.Empty, matcher.Parse("$GPRMC,120000,A"));

        matcher.MatchType = SymeBex.Overlay.MatchTypes.RegularExpressionMatch;
        // In regular-expression mode, {1} is the first capture group: 12.5 from "DEPTH=12.5".
        matcher.ExpressionToMatch = @"DEPTH=(\d+\.\d)";
        matcher.Format = "{1} m";
        Assert.Equal("12.5 m", matcher.Parse("STATUS OK DEPTH=12.5 HDG=090"));
        Assert.Equal(new[] { "5123.4,00012.3", "12.5 m" }, results);
    }
}
