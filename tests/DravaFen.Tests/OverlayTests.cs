using System.IO;
using MLCHARGENLib;
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Overlay;
using SymeBex.Overlay.ViewModels;
using SymeBex.Overlay.ViewModels.Overlays;
using Xunit;
using Ioc = SoldeNia.Core.Desktop.IOC.SimpleIoc;

namespace DravaFen.Tests;

public class OverlayTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder because xUnit makes a new instance per test, and Dispose
    /// removes it with everything in it.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "r9-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => folder.Delete(true);

    /// <summary>Runs the work on the calling thread, as the program's dispatcher does on the UI thread.</summary>
    private class InlineDispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func) => func();

        public void Invoke(Action action) => action();
    }

    private readonly IDispatcher dispatcher = new InlineDispatcher();

    /// <summary>
    /// Each call opens a new settings object on the same file, so values read through a second one
    /// were written to that file.
    /// </summary>
    private SubCXDoc Settings(string name = "Overlay1.xml") => new(Path.Combine(folder.FullName, name), false);

    [Fact]
    public async Task TheEditorSendsAnOverlaysChangesToItsCharGenItemAndKeepsThemInTheSettingsFile()
    {
        var charGen = new CoMLCharGenClass();
        var settings = Settings();
        var editor = new SoldeNiaOverlayVM(charGen, settings, "Overlay1", Array.Empty<IMPlugins>(), Array.Empty<IPreviewInput>(), dispatcher, null, Array.Empty<string>());
        var text = new TextVM(editor.GetID(), settings, dispatcher);

        await editor.AddAsync(text);
        // These changes come after AddAsync and must still reach the char generator item and the
        // settings file.
        text.Position.X = 120;
        text.Font.Color = "Red";

        charGen.GetItemBaseProps("Overlay000", out var description, out var props);
        Assert.Contains("<text type='text'", description);
        Assert.Equal(120, props.ptPos.x);
        charGen.GetItemProperties("Overlay000", "text::color", out var color);
        Assert.Equal("Red", color);

        var stored = Settings();
        // Settings keys are the overlay ID, a backslash and the property name.
        Assert.Equal("Text", stored.LoadAll("SoldeNia").Single(e => e.Name == "Overlay000").Attributes["type"]);
        Assert.True(stored.TryLoad<int>("Overlay000\\X", out var x) && x == 120);

        // Closing the overlay removes it from the editor and its item from the char generator.
        text.CloseAction();
        Assert.Empty(editor.Overlays);
        charGen.GetItemsCount(out var count);
        Assert.Equal(0, count);
    }

    [Fact]
    public async Task AnAddedTextOverlaysTextIsChanged()
    {
        var charGen = new CoMLCharGenClass();
        var settings = Settings();
        var editor = new SoldeNiaOverlayVM(charGen, settings, "Overlay1", Array.Empty<IMPlugins>(), Array.Empty<IPreviewInput>(), dispatcher, null, Array.Empty<string>());
        await editor.AddAsync(new TextVM(editor.GetID(), settings, dispatcher) { TextOverlay = "Dive 7" });

        editor.UpdateText("Overlay000", "Dive 8");

        charGen.TextGetProps("Overlay000", out var text);
        Assert.Equal("Dive 8", text.bsTextString);
    }

    [Fact]
    public async Task TheEditorGivesTheFirstFreeIdAndRefusesOneInUse()
    {
        var settings = Settings();
        var editor = new SoldeNiaOverlayVM(new CoMLCharGenClass(), settings, "Overlay1", Array.Empty<IMPlugins>(), Array.Empty<IPreviewInput>(), dispatcher, null, Array.Empty<string>());
        // The gap at 002 is left on purpose: GetID must return the first free number, not the one
        // after the highest.
        foreach (var id in new[] { "Overlay000", "Overlay001", "Overlay003" })
        {
            await editor.AddAsync(new TextVM(id, settings, dispatcher));
        }

        Assert.Equal("Overlay002", editor.GetID());
        // An ID already in use is refused even when the new overlay is of another type.
        await Assert.ThrowsAsync<ArgumentException>(() => editor.AddAsync(new ShapeVM("Overlay001", settings, dispatcher)));
    }

    [Fact]
    public async Task AnOverlaysValuesAndThoseOfItsComponentsComeBackFromTheSettingsFile()
    {
        // Nothing is saved explicitly, so each assignment must write its own value, including
        // those of the Position, Font and Transparency components.
        var saved = new TextVM("Overlay004", Settings(), dispatcher) { TextOverlay = "Dive 7" };
        saved.Position.X = 40;
        saved.Position.Anchor = "Bottom-Right";
        saved.Font.SelectedFont = "Tahoma";
        saved.Transparency.Alpha = 55;

        var loaded = new TextVM("Overlay004", Settings(), dispatcher);
        await loaded.LoadSettingsAsync();

        Assert.Equal(("Dive 7", 40, "Bottom-Right", "Tahoma", 55), (loaded.TextOverlay, loaded.Position.X, loaded.Position.Anchor, loaded.Font.SelectedFont, loaded.Transparency.Alpha));
    }

    [Fact]
    public async Task AMatcherSettingOfThePreviousVersionIsTakenOverOnceAndRemoved()
    {
        var settings = Settings();
        // The older keys put the property name before the overlay ID. The cells "1,2" become the
        // format "{1} {2} ", one placeholder and a space for each cell.
        settings.Update("HeaderToMatchOverlay006", "$DEPTH", null, true);
        settings.Update("CellsToMatchOverlay006", "1,2", null, true);

        var matcher = new MatcherVM("Overlay006", Settings(), dispatcher);
        await matcher.LoadSettingsAsync();

        var stored = Settings();
        Assert.Equal(("$DEPTH", "{1} {2} "), (matcher.HeaderToMatch, matcher.Format));
        Assert.False(stored.TryLoad<string>("HeaderToMatchOverlay006", out _));
        Assert.False(stored.TryLoad<string>("CellsToMatchOverlay006", out _));
        // The value is kept under the current key form.
        Assert.True(stored.TryLoad<string>("Overlay006\\HeaderToMatch", out var header) && header == "$DEPTH");
    }

    [Fact]
    public async Task AnOverlaysMatcherTurnsMatchingDataLinesIntoOverlayText()
    {
        var matcher = new MatcherVM("Overlay007", Settings(), dispatcher) { HeaderToMatch = "$DEPTH", Format = "Depth {1} m" };
        var shown = new List<string>();
        matcher.MatchUpdated += (_, text) => shown.Add(text);

        // Only a line whose header matches and that carries a value gives text; {1} is the first
        // field after the header.
        await matcher.ParseAsync("$DEPTH,12.5");
        await matcher.ParseAsync("$HEADING,90.0");
        await matcher.ParseAsync("$DEPTH");

        Assert.Equal(new[] { "Depth 12.5 m" }, shown);
        Assert.Equal("Depth 12.5 m", matcher.LatestMatch);
    }

    [Fact]
    public void TheFactoryBuildsAChannelsOverlayViewModelThroughTheContainer()
    {
        // As CreateVideoAsync with ShowOverlay: the channel's plugins and inputs are registered
        // under its key, the data inputs under "datainput".
        const string key = "97";
        // The container keys are the channel number as text, the same number that is passed to
        // Create.
        Ioc.Default.Register(() => Array.Empty<IMPlugins>().AsEnumerable(), key);
        Ioc.Default.Register(() => Array.Empty<IPreviewInput>().AsEnumerable(), key);
        // Ioc.Default is shared by every test, so the shared registrations are only added when
        // absent.
        if (!Ioc.Default.IsRegistered<DataIOCollectionVM>("datainput"))
        {
            Ioc.Default.Register(() => new DataIOCollectionVM(0), "datainput");
        }

        if (!Ioc.Default.IsRegistered<IDispatcher>())
        {
            Ioc.Default.Register<IDispatcher>(() => new InlineDispatcher());
        }

        try
        {
            var overlay = DravaFen.Factories.OverlayVMFactory.Create(97, Ioc.Default, Array.Empty<string>());

            Assert.Equal("Overlay97", overlay.ID);
        }
        finally
        {
            Ioc.Default.Unregister<IEnumerable<IMPlugins>>(key);
            Ioc.Default.Unregister<IEnumerable<IPreviewInput>>(key);
            // The factory leaves a settings service under the overlay's ID; it is removed so
            // Create can run again.
            Ioc.Default.Unregister<ISettingsService>("Overlay97");
        }
    }

    [Fact]
    public void TheOverlayParserRebuildsALoggedOverlayWithItsValues()
    {
        var owner = Guid.NewGuid().ToString("N");
        // The settings service is registered under the owner ID that the logged overlay carries, a
        // fresh one so no other test's registration is hit.
        Ioc.Default.Register<ISettingsService>(() => Settings("Parsed.xml"), owner);
        if (!Ioc.Default.IsRegistered<IDispatcher>())
        {
            Ioc.Default.Register<IDispatcher>(() => new InlineDispatcher());
        }

        var logged = new TextVM("Overlay008", Settings(), dispatcher) { TextOverlay = "Dive 7", OwnerID = owner };
        logged.Position.Y = 300;

        var parsed = Assert.IsType<TextVM>(new OverlayParser(Ioc.Default).Parse(logged.GetLogData()));

        Assert.Equal(("Overlay008", owner, "Dive 7", 300), (parsed.ID, parsed.OwnerID, parsed.TextOverlay, parsed.Position.Y));
    }

    [Fact]
    public void TheOverlayParserRefusesLinesThatAreNoOverlay()
    {
        var parser = new OverlayParser(Ioc.Default);

        // Each of these gives null rather than an exception: no type, not JSON, a type that is no
        // overlay, and a type that does not exist.
        Assert.Null(parser.Parse("{\"ID\":\"1\"}"));
        Assert.Null(parser.Parse("$DEPTH,12.5,m,$HEADING,90.0,deg"));
        Assert.Null(parser.Parse("{\"ID\":\"Overlay000\",\"Type\":\"System.String\",\"Components\":[]}"));
        Assert.Null(parser.Parse("{\"ID\":\"Overlay000\",\"Type\":\"No.Such.Overlay\",\"Components\":[]}"));
    }
}
