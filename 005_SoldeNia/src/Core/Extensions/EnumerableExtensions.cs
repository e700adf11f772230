using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldeNia.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action for every item with at most maxParallel running at once, and ends when
        /// all have ended.
        /// </summary>
        public static Task ParallelForEachAsync<T>(this IEnumerable<T> items, Func<T, Task> action, int maxParallel) =>
            Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = maxParallel }, async (item, _) => await action(item));
    }
}
