using System.Globalization;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Models;
using SymeBex.Interfaces;
using Xunit;

namespace DravaFen.Tests;

public class DataFileTests : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("datafiles-");

    public void Dispose() => folder.Delete(true);

    /// <summary>
    /// The shape of parser the reader asks for: a line "time,field,field..." becomes the time and
    /// the fields after it; a line without a readable time is refused.
    /// </summary>
    private sealed class TimedLineParser(string tag) : IParser
    {
        public object Parse(string data)
        {
            var fields = data.Split(',');
            var date = DateTime.Parse(fields[0], CultureInfo.InvariantCulture);
            IList<string> parsed = fields.Skip(1).Prepend(tag).ToList();
            return (date, parsed);
        }
    }

    private FileInfo Write(string name, params string[] lines)
    {
        var file = new FileInfo(Path.Combine(folder.FullName, name));
        File.WriteAllLines(file.FullName, lines);
        return file;
    }

    [Fact]
    public void TheReaderHandsEveryLineOfAWrittenFileToEachParserInTurn()
    {
        var file = Write("survey.csv", "2024-05-01T10:00:00,12.5,N", "2024-05-01T10:00:01,12.7,S");
        var reader = new DataFileReader(new TimedLineParser("a"), new TimedLineParser("b"));
        var raised = new List<object>();
        reader.Parsed += (_, e) => raised.Add(e);

        var rows = reader.Read(file).ToList();

        // Two parsers give two results a line, in parser order, each raised as parsed.
        Assert.Equal(4, rows.Count);
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), rows[0].date);
        Assert.Equal(["a", "12.5", "N"], rows[0].parsed);
        Assert.Equal(["b", "12.5", "N"], rows[1].parsed);
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 1), rows[3].date);
        Assert.Equal(["b", "12.7", "S"], rows[3].parsed);
        Assert.Equal(4, raised.Count);
    }

    [Fact]
    public void AMalformedLineStopsTheReadAfterTheLinesBeforeItAndAMissingFileIsRefused()
    {
        var file = Write("broken.csv", "2024-05-01T10:00:00,12.5", "depth=12.6", "2024-05-01T10:00:02,12.7");
        var reader = new DataFileReader(new TimedLineParser("a"));
        var read = new List<(DateTime date, IList<string> parsed)>();

        Assert.Throws<FormatException>(() =>
        {
            foreach (var row in reader.Read(file))
                read.Add(row);
        });
        var only = Assert.Single(read);
        Assert.Equal(["a", "12.5"], only.parsed);

        // The read is lazy: a missing or null file is refused when the rows are first asked for.
        var missing = reader.Read(new FileInfo(Path.Combine(folder.FullName, "none.csv")));
        Assert.Throws<ArgumentException>(() => missing.ToList());
        Assert.Throws<ArgumentException>(() => reader.Read(null).ToList());
    }

    [Fact]
    public void AParsedFileShowsTheNextFreeNameOfItsSeries()
    {
        var numbered = Write("survey_003.csv", "x");
        Assert.Equal(Path.Combine(folder.FullName, "survey.csv"), new ParsedFile(numbered).ToString());

        // Once the plain name is taken, the series number counts up past the names in use.
        Write("survey.csv", "x");
        Write("survey_001.csv", "x");
        Assert.Equal(Path.Combine(folder.FullName, "survey_002.csv"), new ParsedFile(numbered).ToString());
        Assert.Equal("null", new ParsedFile(null).ToString());
    }

    [Fact]
    public void ASoftwarePackageIsObsoleteOnlyBelowAReadableLatestVersion()
    {
        var package = new SoftwarePackage("Encoder", @"v(\d+\.\d+)", "ftp://127.0.0.1/encoder");

        // Nothing installed yet counts as obsolete.
        package.UpdateLatestVersion("Encoder v2.6");
        Assert.True(package.Obsolete);
        Assert.True(package.HasStatus);

        package.UpdateVersion("Encoder v2.5 (build 7)");
        Assert.Equal(new Version(2, 5), package.Version);
        package.UpdateLatestVersion("Encoder v2.6");
        Assert.True(package.Obsolete);
        package.UpdateLatestVersion("Encoder v2.5");
        Assert.False(package.Obsolete);

        // An unreadable latest version reads as 0.0 and never marks the package obsolete.
        package.UpdateLatestVersion("no version here");
        Assert.Equal(new Version(0, 0), package.LatestVersion);
        Assert.False(package.Obsolete);

        Assert.Throws<ArgumentException>(() => new SoftwarePackage("Encoder", "", "ftp://127.0.0.1/encoder"));
        Assert.Throws<ArgumentException>(() => new SoftwarePackage(null, @"v(\d+)", "ftp://127.0.0.1/encoder"));
    }
}
