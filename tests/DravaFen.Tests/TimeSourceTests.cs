/*
 * Tests CompositeTimeSource and TimeSourceVM with a stub source that returns one fixed time. The
 * tests expect the composite to start on its first source and to accept only its own sources as
 * Selected. With no sources at all, it falls back to the computer's clock. TimeSourceVM reselects
 * a saved choice by matching its name against the sources' names, and leaves the selection alone
 * when no name matches.
 */
using SoldeNia.WPF.Shared.TimeSource;
using Xunit;

namespace DravaFen.Tests;

public class TimeSourceTests
{
    /// <summary>
    /// Now returns the fixed time and ToString returns the given name, so a test can tell sources
    /// apart and select one by name.
    /// </summary>
    private sealed class FixedTimeSource(string name, DateTimeOffset time) : ITimeSourceService
    {
        public DateTimeOffset Now() => time;

        public override string ToString() => name;
    }

    [Fact]
    public void TheProgramsTimeSourceGivesTheComputersTimeAtTheStart()
    {
        // As ViewModelLocator: the PC time first, then the data time, and the composite is the
        // ITimeSourceService of the program.
        var composite = new CompositeTimeSource(new PCTimeSource(), new FixedTimeSource("Data Time", new DateTimeOffset(2001, 2, 3, 4, 5, 6, TimeSpan.Zero)));

        var before = DateTimeOffset.Now;
        var now = ((ITimeSourceService)composite).Now();
        var after = DateTimeOffset.Now;

        // The result must fall between two clock reads taken around the call, so it came from the
        // computer's clock and not from the 2001 data time.
        Assert.InRange(now, before, after);
        // The composite reports "PC Time", the name of the PC source.
        Assert.Equal("PC Time", composite.ToString());
    }

    [Fact]
    public void TheSelectedSourceGivesTheTime()
    {
        var data = new FixedTimeSource("Data Time", new DateTimeOffset(2001, 2, 3, 4, 5, 6, TimeSpan.Zero));
        var composite = new CompositeTimeSource(new PCTimeSource(), data);

        composite.Selected = data;

        Assert.Equal(new DateTimeOffset(2001, 2, 3, 4, 5, 6, TimeSpan.Zero), composite.Now());
    }

    [Fact]
    public void OnlyOneOfItsOwnSourcesCanBeSelected()
    {
        var composite = new CompositeTimeSource(new PCTimeSource());

        // A source that was not passed to the constructor is refused, and so is null; neither
        // attempt changes the selection.
        Assert.Throws<ArgumentException>(() => composite.Selected = new FixedTimeSource("Other", DateTimeOffset.MinValue));
        Assert.Throws<ArgumentException>(() => composite.Selected = null);
        Assert.Equal("PC Time", composite.Selected.ToString());
    }

    [Fact]
    public void WithoutSourcesTheComputersClockIsUsed()
    {
        var before = DateTimeOffset.Now;
        var now = new CompositeTimeSource().Now();

        Assert.InRange(now, before, DateTimeOffset.Now);
    }

    [Fact]
    public async Task TheSavedChoiceIsMadeAgainByName()
    {
        var data = new FixedTimeSource("Data Time", new DateTimeOffset(2001, 2, 3, 4, 5, 6, TimeSpan.Zero));
        var composite = new CompositeTimeSource(new PCTimeSource(), data);
        var vm = new TimeSourceVM(composite);

        await vm.ApplySettingsAsync(new TimeSourceVM { SelectedTimeSourceName = "Data Time" });

        Assert.Same(data, composite.Selected);
        Assert.Equal("Data Time", vm.SelectedTimeSourceName);
        Assert.Equal(data.Now(), composite.Now());
    }

    [Fact]
    public async Task ASavedNameThatNoSourceHasChangesNothing()
    {
        var composite = new CompositeTimeSource(new PCTimeSource(), new FixedTimeSource("Data Time", DateTimeOffset.MinValue));
        var vm = new TimeSourceVM(composite);

        await vm.ApplySettingsAsync(new TimeSourceVM { SelectedTimeSourceName = "Nexus" });
        // An empty settings object, with no name set, is ignored as well.
        await vm.ApplySettingsAsync(new TimeSourceVM());

        Assert.Equal("PC Time", composite.Selected.ToString());
        Assert.Equal("PC Time", vm.SelectedTimeSourceName);
    }
}
