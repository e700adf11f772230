/*
 * Checks the MakeEqualTo and AddRange extensions on ObservableCollection. MakeEqualTo must leave
 * the collection holding exactly the target's items in the target's order. Items present in both
 * must stay as the same instances, without being removed and added again.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using SoldeNia.WPF.Shared.Extensions;
using Xunit;

namespace DravaFen.Tests;

public class SharedExtensionsTests
{
    private sealed record Source(string Name);

    /// <summary>
    /// The cases cover reordering, inserts around kept items, an empty start or target, duplicates
    /// in the start, and duplicates in the target: "a b" to "b a a b" must end with four items.
    /// </summary>
    [Theory]
    [InlineData("a b c", "c a")]
    [InlineData("a b c", "a x b c y")]
    [InlineData("", "a b")]
    [InlineData("a b", "")]
    [InlineData("a a b", "b a")]
    [InlineData("a b", "b a a b")]
    public void MakeEqualToLeavesTheTargetsItemsInTheTargetsOrder(string start, string target)
    {
        // RemoveEmptyEntries turns the empty string into an empty array.
        static string[] Split(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var collection = new ObservableCollection<string>(Split(start));

        collection.MakeEqualTo(Split(target));

        Assert.Equal(Split(target), collection);
    }

    [Fact]
    public void ItemsInBothAreKeptAndNotRemovedAndAddedAgain()
    {
        // As EdgeSourcesService: a bound list of sources is brought up to date from a new list.
        var kept = new Source("camera 1");
        var collection = new ObservableCollection<Source> { new("old"), kept };
        var removed = new List<object>();
        collection.CollectionChanged += (_, e) =>
        {
            // Replace and Reset also drop items, so their old items count as removals. Reset gives
            // null OldItems, hence the fallback to an empty list.
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace or NotifyCollectionChangedAction.Reset)
            {
                removed.AddRange(e.OldItems?.Cast<object>() ?? []);
            }
        };

        var added = new Source("camera 2");
        collection.MakeEqualTo([kept, added]);

        Assert.Equal([kept, added], collection);
        Assert.DoesNotContain(kept, removed);
        // Same rather than Equal: records compare by value, so only a reference check proves the
        // instance was kept.
        Assert.Same(kept, collection[0]);
    }

    [Fact]
    public void AddRangeAppendsInOrder()
    {
        var collection = new ObservableCollection<int> { 1 };

        collection.AddRange([2, 3]);

        Assert.Equal([1, 2, 3], collection);
    }
}
