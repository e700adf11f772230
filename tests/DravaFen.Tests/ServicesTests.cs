/*
 * Checks two services against real files and a real loopback HTTP server. The first is a timed
 * settings service that saves registered settings objects to a JSON file on a timer, then loads
 * them back into a new object registered with the same Id. The second is a file download service
 * that reports progress, completion and failure through events. Each test instance works in its
 * own temporary folder, which is deleted on dispose. Serve starts an HttpListener on a free
 * loopback port and answers each request with a given callback until the listener is disposed.
 */
using System.Net;
using System.Net.Sockets;
using DravaFen.Services;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using Xunit;

namespace DravaFen.Tests;

public class ServicesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The load test registers a new Channel with the same [PrimaryKey] Id. ApplySettingsAsync
    /// copies Name from the clone it is given, which is how the loaded value reaches the registered
    /// instance. A clone of any other type fails the cast.
    /// </summary>
    public class Channel : ISetting, IId
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string Name { get; set; } = "";

        public Task ApplySettingsAsync(object clone)
        {
            Name = ((Channel)clone).Name;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task RegisteredSettingsAreSavedOnTheTimerAndLoadedBackIntoANewService()
    {
        var file = new FileInfo(Path.Combine(folder, "settings.json"));
        // The 100 ms interval keeps the wait short. The poll below allows up to 50 tries of 100
        // ms, about five seconds.
        var saving = new TimedSettingsService(TimeSpan.FromMilliseconds(100), file);
        saving.Register(new Channel { Id = 1, Name = "Port camera" });

        // The timer goes on writing the file, so a whole written copy of it is taken to load from.
        string saved = null;
        for (int i = 0; i < 50 && saved == null; i++)
        {
            await Task.Delay(100);
            try
            {
                var text = File.ReadAllText(file.FullName);
                // Parsing only checks that the text is complete JSON: a half-written file throws
                // JsonException and the loop tries again.
                using var whole = System.Text.Json.JsonDocument.Parse(text);
                // Only a copy that already holds the registered name counts; otherwise saved stays
                // null and polling goes on.
                saved = text.Contains("Port camera") ? text : null;
            }
            catch (Exception e) when (e is IOException || e is System.Text.Json.JsonException)
            {
            }
        }

        var copy = new FileInfo(Path.Combine(folder, "saved.json"));
        File.WriteAllText(copy.FullName, saved);
        var loaded = new Channel { Id = 1 };
        // The one-hour interval keeps this service's timer from writing to the copy during the
        // test, so LoadAsync reads the saved text as it is.
        var loading = new TimedSettingsService(TimeSpan.FromHours(1), copy);
        loading.Register(loaded);
        bool raised = false;
        loading.SettingsLoaded += (_, _) => raised = true;
        await loading.LoadAsync();

        // LoadAsync has to raise SettingsLoaded and apply the saved Name to the registered
        // instance.
        Assert.True(raised);
        Assert.Equal("Port camera", loaded.Name);
    }

    private static (HttpListener, string) Serve(Action<HttpListenerContext> answer)
    {
        var port = Loopback.FreePort();
        var listener = new HttpListener();
        var prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The accept loop runs in the background. Stopping or disposing the listener makes
        // GetContextAsync throw HttpListenerException or ObjectDisposedException, which are
        // swallowed so the task ends once IsListening is false.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    answer(context);
                    // Closing the response sends it; the callback only sets status, length and
                    // body.
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }
        });
        return (listener, prefix);
    }

    [Fact]
    public async Task AFileIsDownloadedWithProgressToTheEnd()
    {
        // 20000 bytes cycling through 0 to 255, so a byte-for-byte compare catches any dropped or
        // reordered chunk.
        var body = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        var (listener, prefix) = Serve(c =>
        {
            // The response carries a Content-Length of 20000.
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body);
        });
        using var _ = listener;
        var service = new FileDownloadService();
        var progress = new List<int>();
        string? completed = null;
        service.ProgressChanged += (_, p) => progress.Add(p);
        service.DownloadCompleted += (_, m) => completed = m;
        var target = Path.Combine(folder, "rom.bin");

        await service.DownloadFileAsync(prefix + "rom.bin", target);

        Assert.Equal(body, File.ReadAllBytes(target));
        Assert.Equal(100, progress.Last());
        // Progress must never go down: the reported list has to equal its own sorted copy.
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Contains(target, completed);
    }

    [Fact]
    public async Task AMissingFileIsReportedAsFailedWithoutThrowing()
    {
        var (listener, prefix) = Serve(c => c.Response.StatusCode = 404);
        using var _ = listener;
        var service = new FileDownloadService();
        string? failed = null;
        bool completed = false;
        service.DownloadFailed += (_, m) => failed = m;
        service.DownloadCompleted += (_, _) => completed = true;

        await service.DownloadFileAsync(prefix + "missing.bin", Path.Combine(folder, "missing.bin"));

        Assert.False(completed);
        // The 404 is expected to be caught and reported through DownloadFailed, with a message
        // that starts "Download failed." and contains the status code, instead of an exception.
        Assert.StartsWith("Download failed.", failed);
        Assert.Contains("404", failed);
    }
}
