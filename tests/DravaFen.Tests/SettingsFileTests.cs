/*
 * Checks SubCXDoc on .xml files in a temporary folder. Entries are written, then the same file is
 * opened in a new instance and read back, so every assertion covers what reached disk. Entries
 * keep the order they were written in, can carry attributes, and nest through a backslash in the
 * name.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using Xunit;

namespace DravaFen.Tests;

public class SettingsFileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ValuesOfAnotherFileAreMergedIntoTheMainFileAndReadBack()
    {
        // As App.ConsolidateSettings: every entry of a side file goes into the main file.
        var side = new SubCXDoc(Path.Combine(folder, "Rayfin.xml"), false);
        side.Update("CameraIP", "127.0.0.1", null, true);
        // The "unit" attribute is checked at the end, read back from the side file.
        side.Update("Brightness", 42, new Dictionary<string, string> { ["unit"] = "%" }, true);
        var main = new SubCXDoc(Path.Combine(folder, "DravaFen.xml"), false);

        // A fresh instance reads the side file as written. Each entry's name and value are copied
        // into the main file with null attributes, and Update must return true for each.
        foreach (var info in new SubCXDoc(side.FileName, false).LoadAll("SoldeNia"))
        {
            Assert.True(main.Update(info.Name, info.Value, null, true));
        }

        var reread = new SubCXDoc(main.FileName, false);
        Assert.True(reread.TryLoad("Brightness", out int brightness));
        Assert.Equal(42, brightness);
        // LoadAll lists entries in the order they were first written: CameraIP, then Brightness.
        Assert.Equal(["CameraIP", "Brightness"], reread.LoadAll("SoldeNia").Select(i => i.Name));
        Assert.Equal("%", new SubCXDoc(side.FileName, false).LoadAll("SoldeNia").Last().Attributes["unit"]);
    }

    [Fact]
    public void NestedEntriesAreRemovedMovedAndRefuseAWrongType()
    {
        var settings = new SubCXDoc(Path.Combine(folder, "Overlay1.xml"), false);
        // Text1 and Logo2 hold no value, only a "type" attribute. The backslash in "Text1\\Font
        // Size" puts that entry under Text1, so LoadAll lists only the two top entries.
        settings.Update("Text1", null, new Dictionary<string, string> { ["type"] = "Text" }, true);
        settings.Update("Text1\\Font Size", "12", null, true);
        settings.Update("Logo2", null, new Dictionary<string, string> { ["type"] = "Logo" }, true);

        settings.MoveToTop("Logo2");
        var reread = new SubCXDoc(settings.FileName, false);
        Assert.Equal(["Logo2", "Text1"], reread.LoadAll("SoldeNia").Select(i => i.Name));
        // The stored text "12" converts to double but not to DateTime, so TryLoad returns false
        // for DateTime.
        Assert.True(reread.TryLoad("Text1\\Font Size", out double size));
        Assert.Equal(12, size);
        Assert.False(reread.TryLoad("Text1\\Font Size", out DateTime _));

        // Removing Text1 takes its nested entry with it. A name that is not there returns false
        // rather than throwing.
        Assert.True(reread.Remove("Text1"));
        Assert.False(new SubCXDoc(settings.FileName, false).TryLoad("Text1\\Font Size", out string _));
        Assert.False(reread.Remove("Missing"));
    }
}
