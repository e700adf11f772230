/*
 * Checks stills. ExifService writes EXIF tags into a JPEG from the capture time, a flash callback
 * and the values raised by a data-definition parsing service. PictureSavingService saves a still
 * and adds EXIF, and PictureController answers a framegrab request over HTTP. Each EXIF test
 * writes a file, then reads it back with ExifLibrary and checks the tags, so assertions cover what
 * reached disk. ParsedData and Framegrabber let the tests raise parsed data and count framegrab
 * calls by hand.
 */
using System.Net;
using System.Net.Sockets;
using DravaFen.API.Controllers;
using DravaFen.API.Interfaces;
using DravaFen.Services;
using EmbedIO;
using EmbedIO.WebApi;
using ExifLibrary;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.TimeSource;
using Xunit;

namespace DravaFen.Tests;

public class StillsTests : IDisposable
{
    // SOI, a JFIF APP0 segment, EOI: the smallest JPEG the EXIF writer accepts.
    private static readonly byte[] Jpeg =
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00,
        0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00, 0xFF, 0xD9,
    ];

    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Send raises DataDefined with the given values, so a test decides when and what ExifService
    /// receives.
    /// </summary>
    private sealed class ParsedData : IDataDefinitionParsingService
    {
        public event EventHandler<Dictionary<string, string>>? DataDefined;

        public void Send(Dictionary<string, string> values) => DataDefined?.Invoke(this, values);
    }

    [Fact]
    public async Task AStillIsSavedWithTheDateSoftwareFlashAndLiveDataTagsAndReadBack()
    {
        var data = new ParsedData();
        // The flash callback returns true here, and the test expects Flash written as 1.
        var exif = new ExifService(data, () => true);
        // The values are sent before the write, so the written tags come from this batch.
        data.Send(new() { ["Depth"] = "12.5", ["OrthometricHeight"] = "99", ["Latitude"] = "4530.5", ["LatitudeRef"] = "N", ["Altitude"] = "-3" });
        // The stills subfolder does not exist yet, so the write has to create it.
        var path = Path.Combine(folder, "stills", "still.jpg");
        var taken = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);

        await exif.WriteFileWithExifAsync(path, new MemoryStream(Jpeg), taken);

        var read = await ImageFile.FromStreamAsync(File.OpenRead(path));
        var tags = read.Properties.ToDictionary(p => p.Tag, p => p.Value);
        Assert.Equal(taken.DateTime, tags[ExifTag.DateTimeOriginal]);
        Assert.Equal("SoldeNia DVR+", tags[ExifTag.Software]);
        Assert.Equal((ushort)1, tags[ExifTag.Flash]);
        // Depth wins over the height of the same batch; a negative distance is written as zero.
        Assert.Equal(new MathEx.UFraction32(125, 10).ToString(), tags[ExifTag.GPSAltitude].ToString());
        Assert.Equal("0/1", tags[ExifTag.SubjectDistance].ToString());
        Assert.Equal("N", tags[ExifTag.GPSLatitudeRef]);
        // Latitude "4530.5" comes back as 45 degrees, 30 minutes and 30 seconds: the 0.5 minute is
        // 30 seconds, stored as 30000000/1000000.
        Assert.Equal(["45/1", "30/1", "30000000/1000000"], ((MathEx.UFraction32[])tags[ExifTag.GPSLatitude]).Select(f => f.ToString()));
    }

    [Fact]
    public async Task AHeightAboveSeaLevelIsSavedAsAboveSeaLevel()
    {
        var data = new ParsedData();
        var exif = new ExifService(data, () => false);
        // Only OrthometricHeight is sent, so with no Depth it becomes the altitude: "99" is
        // written as 99/1.
        data.Send(new() { ["OrthometricHeight"] = "99" });
        var path = Path.Combine(folder, "height.jpg");

        await exif.WriteFileWithExifAsync(path, new MemoryStream(Jpeg), DateTimeOffset.Now);

        var tags = (await ImageFile.FromStreamAsync(File.OpenRead(path))).Properties.ToDictionary(p => p.Tag, p => p.Value);
        Assert.Equal("99/1", tags[ExifTag.GPSAltitude].ToString());
        // A positive height gives altitude reference 0, above sea level.
        Assert.Equal((byte)0, tags[ExifTag.GPSAltitudeRef]);
    }

    [Fact]
    public async Task WithoutLiveDataOrFlashOnlyTheDateTagsAreWrittenAndAFileThatIsNoJpegIsRefused()
    {
        var exif = new ExifService(new ParsedData(), () => false);
        var path = Path.Combine(folder, "plain.jpg");

        await exif.WriteFileWithExifAsync(path, new MemoryStream(Jpeg), DateTimeOffset.Now);

        var tags = (await ImageFile.FromStreamAsync(File.OpenRead(path))).Properties.Select(p => p.Tag).ToList();
        Assert.DoesNotContain(ExifTag.Flash, tags);
        Assert.DoesNotContain(ExifTag.GPSLatitude, tags);
        Assert.DoesNotContain(ExifTag.SubjectDistance, tags);
        // The altitude reference keeps its default "1" (below sea level) and is written.
        Assert.Contains(ExifTag.GPSAltitudeRef, tags);
        // Four bytes that are not a JPEG make the write throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => exif.WriteFileWithExifAsync(Path.Combine(folder, "bad.jpg"), new MemoryStream([1, 2, 3, 4]), DateTimeOffset.Now));
    }

    [Fact]
    public async Task AStillSavedThroughTheSaverThatAddsExifCarriesExif()
    {
        // As the take-picture command for a picture without EXIF: the saver picks the path and
        // the file type from the stream.
        var parsing = new SoldeNia.WPF.Shared.Paths.PathParsingService(1, () => "Cam A", new PCTimeSource(), "Stills", null, null);
        var path = new DravaFen.Features.Stills.PathService(1, parsing) { PathTemplate = Path.Combine(folder, "still") };
        var saver = new DravaFen.Features.Stills.PictureSavingService(path, new ExifService(new ParsedData(), () => true), new PCTimeSource());

        // The result is nullable; the test expects a saved file and reads its EXIF back.
        var saved = await saver.SavePictureAddExifAsync(new MemoryStream(Jpeg));

        var tags = (await ImageFile.FromStreamAsync(File.OpenRead(saved!.FullName))).Properties.Select(p => p.Tag);
        Assert.Contains(ExifTag.DateTimeOriginal, tags);
    }

    /// <summary>
    /// Counts TakeFramegrabAsync calls and returns the result given to its constructor. The test
    /// can then check that one request takes one framegrab and that the answer follows that result.
    /// </summary>
    private sealed class Framegrabber(bool succeeds) : IInspectionFramegrabService
    {
        public event EventHandler<string>? FramegrabTaken;
        public DirectoryInfo? Directory { get; set; }
        public string? DirectoryTemplate { get; set; }
        public string? FilenameTemplate { get; set; }
        public int Taken { get; private set; }

        public Task<bool> TakeFramegrabAsync()
        {
            Taken++;
            FramegrabTaken?.Invoke(this, "taken");
            return Task.FromResult(succeeds);
        }
    }

    /// <summary>
    /// The reply body is the bool result as lowercase text: "true" for a successful framegrab,
    /// "false" otherwise.
    /// </summary>
    [Theory]
    [InlineData(true, "true")]
    [InlineData(false, "false")]
    public async Task AFramegrabRequestedThroughTheApiIsTakenAndItsResultAnswered(bool succeeds, string answer)
    {
        var port = Loopback.FreePort();
        var framegrabber = new Framegrabber(succeeds);
        // As ViewModelLocator.StartInspectionWebServers serves /api/framegrabs, on 127.0.0.1.
        using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        server.WithCors("*", "*", "*").WithLocalSessionManager().WithWebApi("/api/framegrabs", m => m.WithController(() => new PictureController(framegrabber)));
        // RunAsync is not awaited; the server runs until the using disposes it.
        _ = server.RunAsync();

        using var client = new HttpClient();
        // A POST with no body to the controller's route triggers one framegrab.
        var response = await client.PostAsync($"http://127.0.0.1:{port}/api/framegrabs", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(answer, await response.Content.ReadAsStringAsync());
        Assert.Equal(1, framegrabber.Taken);
    }
}
