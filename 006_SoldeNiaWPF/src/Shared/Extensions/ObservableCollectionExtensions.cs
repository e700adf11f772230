using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.WPF.Shared.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Changes the collection, step by step, until it holds the items of
        /// <paramref name="target"/> in their order. Items in both stay the same objects, so a
        /// bound list keeps its selection; only the differences raise change notifications.
        /// </summary>
        public static void MakeEqualTo<T>(this ObservableCollection<T> collection, IEnumerable<T> target)
        {
            var wanted = target.ToList();
            var comparer = EqualityComparer<T>.Default;

            // Drops what is no longer wanted, and extra copies beyond the wanted count.
            for (var i = collection.Count - 1; i >= 0; i--)
            {
                var item = collection[i];
                var wantedCount = wanted.Count(w => comparer.Equals(w, item));
                var haveCount = collection.Count(c => comparer.Equals(c, item));
                if (haveCount > wantedCount)
                {
                    collection.RemoveAt(i);
                }
            }

            for (var i = 0; i < wanted.Count; i++)
            {
                if (i < collection.Count && comparer.Equals(collection[i], wanted[i]))
                {
                    continue;
                }

                // Moves a later copy of the item here, or inserts it when there is none.
                var from = -1;
                for (var j = i + 1; j < collection.Count; j++)
                {
                    if (comparer.Equals(collection[j], wanted[i]))
                    {
                        from = j;
                        break;
                    }
                }

                if (from >= 0)
                {
                    collection.Move(from, i);
                }
                else
                {
                    collection.Insert(i, wanted[i]);
                }
            }
        }
    }
}
