using System.Collections.Generic;

namespace SoldeNia.WPF.Shared.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Sets the value of the key, adding the key when it is not there yet.
        /// </summary>
        public static void Update<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value) =>
            dictionary[key] = value;
    }
}
