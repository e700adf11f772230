/*
 * Drives the altimeter and depth overlays through their update calls and reads back the items they
 * create in a real character generator. The altimeter test pins bar sizes, labels and view-group
 * offsets for a 10 to 20 range. The depth test feeds more bars than the gauge keeps and checks
 * which item names survive.
 */
using MLCHARGENLib;
using SymeBex.Overlay;
using Xunit;

namespace DravaFen.Tests;

/// <summary>
/// The graphical overlays' computations, read back from the character generator they draw into.
/// The heading overlay keeps its markers as WPF points, so it does not run here.
/// </summary>
public class OverlayGraphicsTests
{
    [Fact]
    public void TheAltimeterDrawsEachValueAsABarAboveTheMinimumAndScrollsOnAMaximumChange()
    {
        var charGen = new CoMLCharGenClass();
        var altimeter = new SoldeNiaAltimeterOverlay(charGen, "alt");
        // The view group starts at x 0 and y 100, so the offsets asserted below can be read as the
        // altimeter's own moves.
        charGen.SetItemProperties("alt-view-area-group", "cg-props::pos-x", "0", string.Empty, 0);
        charGen.SetItemProperties("alt-view-area-group", "cg-props::pos-y", "100", string.Empty, 0);

        // The range is set before the value and the line, so the bar for 12 is drawn between a
        // minimum of 10 and a maximum of 20.
        altimeter.UpdateMinimum("alt", "10");
        altimeter.UpdateMaximum("alt", "20");
        altimeter.UpdateDataValue("alt", "12");
        altimeter.AddLine("12");

        charGen.GetItemBaseProps("alt0-altitude", out var bar, out _);
        Assert.Contains("height='30'", bar);
        charGen.GetItemProperties("alt0-altitude-tip", "cg-props::pos-y", out var tip);
        Assert.Equal("35", tip);
        charGen.GetItemProperties("alt-altitude", "text", out var label);
        charGen.GetItemProperties("alt-min", "text", out var min);
        charGen.GetItemProperties("alt-view-area-group", "cg-props::pos-y", out var groupY);
        charGen.GetItemProperties("alt-view-area-group", "cg-props::pos-x", out var groupX);
        // With those numbers the expected group position is y 25 and x 2, and labels carry an "m"
        // suffix.
        Assert.Equal(("12m", "10m", "25", "2"), (label, min, groupY, groupX));

        // Unreadable updates keep the last minimum and value, as their labels do.
        altimeter.UpdateMinimum("alt", "n/a");
        // "n/a" cannot be parsed, so the second bar, alt1, is drawn from the kept value 12 and
        // keeps its height of 30.
        altimeter.UpdateDataValue("alt", "n/a");
        altimeter.AddLine("n/a");
        charGen.GetItemBaseProps("alt1-altitude", out bar, out _);
        Assert.Contains("height='30'", bar);

        // Lowering the maximum to 15 changes the range, so the view group scrolls back to its
        // starting y of 100.
        altimeter.UpdateMaximum("alt", "15");
        charGen.GetItemProperties("alt-view-area-group", "cg-props::pos-y", out groupY);
        Assert.Equal("100", groupY);
    }

    [Fact]
    public void TheDepthGaugeKeepsItsLastBarsOnly()
    {
        var charGen = new CoMLCharGenClass();
        var depth = new SoldeNiaDepthOverlay(charGen, "dep");
        depth.UpdateDataValue("dep", "7.5");
        // 111 lines number the bars from dep0 to dep110.
        for (var i = 0; i < 111; i++)
        {
            depth.AddLine("7.5");
        }

        charGen.GetItemBaseProps("dep110-depth", out var bar, out _);
        Assert.Contains("width='4' height='7.5'", bar);
        // An unknown item name makes the character generator throw ArgumentException, so this
        // shows dep1 was removed while dep2 and later bars remain.
        Assert.Throws<ArgumentException>(() => charGen.GetItemBaseProps("dep1-depth", out _, out _));
        charGen.GetItemBaseProps("dep2-depth", out _, out _);
        charGen.GetItemProperties("dep-depth", "text", out var label);
        Assert.Equal("7.5m", label);
    }
}
