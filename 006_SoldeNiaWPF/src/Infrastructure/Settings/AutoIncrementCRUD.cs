using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Keeps a list of <typeparamref name="T"/> in a JSON file. Each item is known by its integer
    /// primary key (the property marked <see cref="PrimaryKeyAttribute"/>), which Create gives out
    /// as one more than the highest key in the list. Every change is written at once.
    /// </summary>
    public class AutoIncrementCRUD<T> where T : class
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
        private readonly object sync = new();
        private readonly FileInfo file;
        private readonly PropertyInfo key;
        private readonly List<T> items = new();

        /// <summary>
        /// Reads the file; a missing file gives an empty list and a file that cannot be read
        /// throws.
        /// </summary>
        public AutoIncrementCRUD(FileInfo file)
        {
            this.file = file ?? throw new ArgumentNullException(nameof(file));
            key = PrimaryKeyAttribute.Find(typeof(T));
            if (key == null || key.PropertyType != typeof(int))
            {
                throw new InvalidOperationException($"{typeof(T)} has no integer property marked PrimaryKey.");
            }

            file.Refresh();
            if (file.Exists)
            {
                items.AddRange(JsonSerializer.Deserialize<List<T>>(File.ReadAllText(file.FullName), Options) ?? new List<T>());
            }
        }

        /// <summary>
        /// Adds the item under a new key, which is written into the item.
        /// </summary>
        public void Create(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (sync)
            {
                key.SetValue(item, items.Count == 0 ? 1 : items.Max(KeyOf) + 1);
                items.Add(item);
                Save();
            }
        }

        public IEnumerable<T> ReadAll()
        {
            lock (sync)
            {
                return items.ToList();
            }
        }

        /// <summary>
        /// Replaces the item with the same key; an unknown key changes nothing.
        /// </summary>
        public void Update(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (sync)
            {
                var index = items.FindIndex(i => KeyOf(i) == KeyOf(item));
                if (index < 0)
                {
                    return;
                }

                items[index] = item;
                Save();
            }
        }

        public void Delete(int id)
        {
            lock (sync)
            {
                if (items.RemoveAll(i => KeyOf(i) == id) > 0)
                {
                    Save();
                }
            }
        }

        private int KeyOf(T item) => (int)key.GetValue(item);

        private void Save()
        {
            Directory.CreateDirectory(file.DirectoryName);
            File.WriteAllText(file.FullName, JsonSerializer.Serialize(items, Options));
        }
    }
}
