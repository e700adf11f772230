using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SymeBex.Extras
{
    /// <summary>
    /// A dictionary that keeps insertion order and tells bindings about every change.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly List<KeyValuePair<TKey, TValue>> items = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public ICollection<TKey> Keys => items.Select(i => i.Key).ToList();

        public ICollection<TValue> Values => items.Select(i => i.Value).ToList();

        public TValue this[TKey key]
        {
            get
            {
                var index = IndexOf(key);
                if (index < 0)
                {
                    throw new KeyNotFoundException($"The key '{key}' is not present.");
                }

                return items[index].Value;
            }
            set
            {
                var index = IndexOf(key);
                if (index < 0)
                {
                    Add(key, value);
                    return;
                }

                var old = items[index];
                items[index] = new KeyValuePair<TKey, TValue>(key, value);
                OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, items[index], old, index));
            }
        }

        public void Add(TKey key, TValue value)
        {
            if (IndexOf(key) >= 0)
            {
                throw new ArgumentException($"The key '{key}' is already present.", nameof(key));
            }

            var item = new KeyValuePair<TKey, TValue>(key, value);
            items.Add(item);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, items.Count - 1));
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public void Clear()
        {
            items.Clear();
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(KeyValuePair<TKey, TValue> item) => items.Contains(item);

        public bool ContainsKey(TKey key) => IndexOf(key) >= 0;

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Remove(TKey key)
        {
            var index = IndexOf(key);
            if (index < 0)
            {
                return false;
            }

            var item = items[index];
            items.RemoveAt(index);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public bool TryGetValue(TKey key, out TValue value)
        {
            var index = IndexOf(key);
            value = index < 0 ? default : items[index].Value;
            return index >= 0;
        }

        private int IndexOf(TKey key) => items.FindIndex(i => EqualityComparer<TKey>.Default.Equals(i.Key, key));

        private void OnChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
