/*
 * Exercises the path from received lines to derived values. Senders feed a relay directly or
 * through a composite receiver. Regular-expression definitions turn lines into named fields, which
 * feed the location service, the defined-data repo and the data time source. A synchronous
 * dispatcher and a parser whose DataDefined event the test raises itself let every result be
 * asserted right after the call. The video tests build a live input of a given size and read back
 * the output format the mixers set on it.
 */
using DravaFen.Features.DataSync;
using DravaFen.Features.Location;
using DravaFen.Services;
using MPLATFORMLib;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using Xunit;

namespace DravaFen.Tests;

public class DataTests
{
    /// <summary>
    /// Runs work at once on the calling thread, so whatever the services dispatch is visible as
    /// soon as the triggering call returns.
    /// </summary>
    private sealed class InlineDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func) => func();

        public void Invoke(Action action) => action();
    }

    /// <summary>
    /// Lets a test raise DataDefined with any set of fields, without parsing a line.
    /// </summary>
    private sealed class Parser : IDataDefinitionParsingService
    {
        public event EventHandler<Dictionary<string, string>> DataDefined;

        public void Define(Dictionary<string, string> values) => DataDefined?.Invoke(this, values);
    }

    /// <summary>
    /// Sets only width and height on the input format, which is all the mixer tests vary.
    /// </summary>
    private static MLiveClass Input(int width, int height)
    {
        var input = new MLiveClass();
        ((IMFormat)input).FormatVideoSet(eMFormatType.eMFT_Input, new M_VID_PROPS { nWidth = width, nHeight = height });
        return input;
    }

    [Fact]
    public void ADataLineReachesTheRelayOnceAndItsPositionIsParsed()
    {
        // As ViewModelLocator.Features: inputs join the composite receiver, whose lines the relay
        // hands on as Data notifications.
        var serial = new RelaySender { Sender = "GPS" };
        var composite = new CompositeDataReceiver(serial);
        var relay = new DataRelayService();
        // The relay listens to the composite rather than to the serial sender, so repeats are
        // dropped before they reach it.
        relay.Add(composite);
        var notified = new List<NotifyEventArgs>();
        relay.Notify += (_, e) => notified.Add(e);

        var line = "$GPGLL,4807.038,N,01131.000,W";
        serial.SendAsync(line);
        // The same line is sent twice; the composite passes only the first, so one Data
        // notification is expected.
        serial.SendAsync(line);

        Assert.Equal(line, Assert.Single(notified).Message);
        Assert.Equal(MessageTypes.Data, notified[0].MessageType);

        // The line's parsed fields give the position in decimal degrees.
        var parser = new Parser();
        var location = new LocationService(parser, new InlineDispatcher());
        parser.Define(new() { ["Latitude"] = "4807.038", ["LatitudeRef"] = "N", ["Longitude"] = "01131.000", ["LongitudeRef"] = "W" });

        // 4807.038 N is 48 + 7.038/60 = 48.1173; 01131.000 W is 11 + 31/60 = 11.516667, negated
        // for West.
        Assert.Equal("48.117300, -11.516667", location.Location);
        var (lat, lon) = Assert.Single(location.Locations);
        Assert.Equal(48.1173, lat, 4);
        Assert.Equal(-11.516667, lon, 5);
    }

    [Fact]
    public void TheCompositeReceiverDropsOnlyARepeatOfTheLastLine()
    {
        var a = new RelaySender { Sender = "A" };
        var b = new RelaySender { Sender = "B" };
        var composite = new CompositeDataReceiver(a, b);
        var received = new List<string>();
        composite.DataReceived += (_, e) => received.Add(e);

        a.SendAsync("1");
        b.SendAsync("2");
        a.SendAsync("1");
        a.SendAsync("1");
        b.SendAsync(string.Empty);

        // Trace: "1" is kept, "2" is kept, and "1" is kept again because the last line was "2".
        // The next "1" is dropped as a repeat. B's empty line differs from "1" and is kept. The
        // last line is therefore tracked across both senders, not per sender.
        Assert.Equal(["1", "2", "1", string.Empty], received);
    }

    [Fact]
    public void PositionsNeedAllFourFieldsAndAreTakenAtMostOnceAMinute()
    {
        var parser = new Parser();
        var location = new LocationService(parser, new InlineDispatcher());

        // A latitude without a longitude, then no fields at all: neither sets a position.
        parser.Define(new() { ["Latitude"] = "4807.038", ["LatitudeRef"] = "N" });
        parser.Define([]);
        Assert.Null(location.Location);
        Assert.Empty(location.Locations);

        parser.Define(new() { ["Latitude"] = "3352.000", ["LatitudeRef"] = "S", ["Longitude"] = "15112.000", ["LongitudeRef"] = "E" });
        // The first complete position, -(33 + 52/60) = -33.866667 and 151 + 12/60 = 151.2, is
        // taken; the second arrives within the same minute and is ignored.
        parser.Define(new() { ["Latitude"] = "4807.038", ["LatitudeRef"] = "N", ["Longitude"] = "01131.000", ["LongitudeRef"] = "W" });

        Assert.Equal("-33.866667, 151.200000", location.Location);
        Assert.Single(location.Locations);
    }

    [Fact]
    public void MalformedPositionsAreRefused()
    {
        Assert.Throws<ArgumentException>(() => LocationService.NmeaToDecimalDegrees("", "N"));
        Assert.Throws<ArgumentException>(() => LocationService.NmeaToDecimalDegrees("4807.038", " "));
        Assert.Throws<FormatException>(() => LocationService.NmeaToDecimalDegrees("48O7.038", "N"));
        Assert.Throws<ArgumentOutOfRangeException>(() => LocationService.NmeaToDecimalDegrees("4", "N"));

        // A malformed position starts no one-minute wait: the next good one is still taken.
        var parser = new Parser();
        var location = new LocationService(parser, new InlineDispatcher());
        // The test parser raises its event synchronously, so the conversion's FormatException
        // comes out of Define itself.
        Assert.Throws<FormatException>(() => parser.Define(new() { ["Latitude"] = "48O7.038", ["LatitudeRef"] = "N", ["Longitude"] = "01131.000", ["LongitudeRef"] = "W" }));
        parser.Define(new() { ["Latitude"] = "4807.038", ["LatitudeRef"] = "N", ["Longitude"] = "01131.000", ["LongitudeRef"] = "W" });
        Assert.Equal("48.117300, -11.516667", location.Location);
    }

    [Fact]
    public void TheDataMixerWidensThePictureByTheQrCodeStrip()
    {
        var input = Input(1920, 1080);

        var mixer = new DataMixer(input, new DataRelayService(), 4);
        try
        {
            ((IMFormat)input).FormatVideoGet(eMFormatType.eMFT_Output, out var output, out _, out _);
            // The width grows from 1920 to 2400, 480 wider, at the same 1080 height. Row bytes are
            // twice the width, and 2400:1080 divided by 120 gives 20:9.
            Assert.Equal(2400, output.nWidth);
            Assert.Equal(4800, output.nRowBytes);
            Assert.Equal((20, 9), ((int)output.nAspectX, (int)output.nAspectY));
            Assert.Equal(eMVideoFormat.eMVF_Custom, output.eVideoFormat);

            ((IMFormat)mixer.Mixer).FormatVideoGet(eMFormatType.eMFT_Output, out var mixed, out _, out _);
            // The mixer's own output carries the widened size too.
            Assert.Equal(2400, mixed.nWidth);
        }
        finally
        {
            // Close releases the mixer even when an assertion fails.
            mixer.Close();
        }
    }

    [Fact]
    public void TheDataMixerRefusesPicturesTooSmallForTheQrCode()
    {
        Assert.Throws<ArgumentException>(() => new DataMixer(Input(0, 1080), new DataRelayService(), 4));
        // A zero width and a 640 x 479 picture are both refused at construction.
        Assert.Throws<ArgumentException>(() => new DataMixer(Input(640, 479), new DataRelayService(), 4));
    }

    [Fact]
    public void TheTimecodeMixerKeepsTheWidthAndNeedsOne()
    {
        var input = Input(1280, 720);

        var mixer = new TimecodeMixer(input, new PCTimeSource());
        try
        {
            ((IMFormat)input).FormatVideoGet(eMFormatType.eMFT_Output, out var output, out _, out _);
            Assert.Equal(1280, output.nWidth);
            // The width stays 1280, row bytes are again twice the width, and 1280:720 reduces to
            // 16:9.
            Assert.Equal(2560, output.nRowBytes);
            Assert.Equal((16, 9), ((int)output.nAspectX, (int)output.nAspectY));
        }
        finally
        {
            mixer.Close();
        }

        // A zero-width input is refused here as well.
        Assert.Throws<ArgumentException>(() => new TimecodeMixer(Input(0, 720), new PCTimeSource()));
    }

    /// <summary>
    /// A provider that returns a fixed set of definitions in the order given.
    /// </summary>
    private sealed class Definitions(params DataDefinition[] definitions) : IDataDefinitionProvider
    {
        public IEnumerable<DataDefinition> GetDefinitions() => definitions;
    }

    [Fact]
    public void ADataLineIsDefinedIntoFieldsThatReachTheLocationAndTheRepoOfItsSource()
    {
        // As ViewModelLocator.BaseServices: the relay's lines are defined by the configured definitions.
        var serial = new RelaySender { Sender = "GPS" };
        var relay = new DataRelayService();
        relay.Add(serial);
        // Each named group maps to a field name, so one GPGLL line gives Latitude, LatitudeRef,
        // Longitude and LongitudeRef.
        var defining = new DataDefiningService(new Definitions(new DataDefinition
        {
            Expression = @"^\$GPGLL,(?<lat>[\d.]+),(?<ns>[NS]),(?<lon>[\d.]+),(?<ew>[EW])",
            Definitions = { ["lat"] = "Latitude", ["ns"] = "LatitudeRef", ["lon"] = "Longitude", ["ew"] = "LongitudeRef" },
        }));
        var parsing = new DataDefinitionParsingService(relay, defining);
        // The parsing service and the repo listen to the same relay with the same definitions, so
        // one sent line reaches both.
        var repo = new DefinedDataRepo(relay, defining);
        var location = new LocationService(parsing, new InlineDispatcher());
        var newFields = 0;
        repo.FieldsUpdated += (_, _) => newFields++;

        serial.SendAsync("$GPGLL,4807.038,N,01131.000,W");

        Assert.Equal("48.117300, -11.516667", location.Location);
        // The repo keeps defined fields per source, keyed by the sender instance, and this one
        // line raises FieldsUpdated once.
        Assert.Equal("4807.038", repo.Data[serial].GetData()["Latitude"]);
        Assert.Equal(1, newFields);
    }

    [Fact]
    public void TheShippedDefinitionsFileDefinesTheFieldsOfAGgaSentence()
    {
        // The build copies Settings/DataDefinitions.json beside the program, where the provider reads it.
        var defining = new DataDefiningService(new FileDataDefinitionProvider());

        // Reads the definitions file beside the test program; a complete GGA sentence yields both
        // coordinates, their hemispheres and the orthometric height 545.4.
        var defined = defining.Define("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");

        Assert.Equal(("4807.038", "N", "01131.000", "E", "545.4"), (defined["Latitude"], defined["LatitudeRef"], defined["Longitude"], defined["LongitudeRef"], defined["OrthometricHeight"]));
        // A sentence without a fix defines nothing.
        Assert.Empty(defining.Define("$GPGGA,123519,,,,,0,00,,,M,,M,,*66"));
    }

    [Fact]
    public void TheTimeOfADataLineFromTheSelectedInputIsTakenByTheDataTimeSource()
    {
        // As ViewModelLocator.BaseServices: the data time source listens to the parsing service, and the
        // input chosen in DataTimeSourceVM is its source.
        var serial = new RelaySender { Sender = "Survey" };
        var relay = new DataRelayService();
        relay.Add(serial);
        // Group t captures the date-and-time text and defines it as DateTime.
        var defining = new DataDefiningService(new Definitions(new DataDefinition { Expression = @"^ZDA,(?<t>[\d: -]+)", Definitions = { ["t"] = "DateTime" } }));
        // DataSource picks which sender's lines set the time.
        var time = new DataTimeSource(new DataDefinitionParsingService(relay, defining)) { DataSource = serial };

        serial.SendAsync("ZDA,2001-02-03 04:05:06");

        // The expected time runs from 04:05:06 to ten seconds later, allowing for time that passes
        // before Now() is called.
        Assert.InRange(time.Now(), new DateTimeOffset(new DateTime(2001, 2, 3, 4, 5, 6)), new DateTimeOffset(new DateTime(2001, 2, 3, 4, 5, 16)));
    }

    [Fact]
    public void TheHhmmssTimeOfAGgaSentenceDefinedByTheShippedFileIsTakenAsATimeOfToday()
    {
        var gps = new RelaySender { Sender = "GPS" };
        var relay = new DataRelayService();
        relay.Add(gps);
        var time = new DataTimeSource(new DataDefinitionParsingService(relay, new DataDefiningService(new FileDataDefinitionProvider()))) { DataSource = gps };

        gps.SendAsync("$GPGGA,081502.00,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");

        // 081502.00 reads as 08:15:02 on today's date, with the same ten-second allowance.
        Assert.InRange(time.Now(), new DateTimeOffset(DateTime.Today.AddHours(8).AddMinutes(15).AddSeconds(2)), new DateTimeOffset(DateTime.Today.AddHours(8).AddMinutes(15).AddSeconds(12)));
    }

    [Fact]
    public void OnlyMatchingDefinitionsDefineAndTheLaterOneWinsAField()
    {
        // First definition: group d gives Depth, while x names no group and defines nothing.
        // Second: unnamed group 1 gives Heading. Third: group 1 after D2= also gives Depth.
        var defining = new DataDefiningService(new Definitions(
            new DataDefinition { Expression = @"D=(?<d>[\d.]+)", Definitions = { ["d"] = "Depth", ["x"] = "Missing" } },
            new DataDefinition { Expression = @"H=([\d.]+)", Definitions = { ["1"] = "Heading" } },
            new DataDefinition { Expression = @"D2=([\d.]+)", Definitions = { ["1"] = "Depth" } }));
        var relay = new DataRelayService();
        var serial = new RelaySender { Sender = "Sonar" };
        relay.Add(serial);
        var raised = new List<Dictionary<string, string>>();
        new DataDefinitionParsingService(relay, defining).DataDefined += (_, e) => raised.Add(e);

        Assert.Equal(new Dictionary<string, string> { ["Depth"] = "12.5" }, defining.Define("D=12.5;"));
        // All three definitions match; D2=7 comes from the later definition and replaces 12.5 as
        // Depth.
        Assert.Equal(new Dictionary<string, string> { ["Depth"] = "7", ["Heading"] = "90" }, defining.Define("D=12.5;H=90;D2=7"));
        Assert.Empty(defining.Define(""));

        // A line that no definition matches raises no DataDefined event.
        serial.SendAsync("nothing defined here");
        Assert.Empty(raised);
    }
}
