using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Keeps objects of any type in one JSON file: an array of entries, each holding the type name
    /// of the object and the object itself. Entries whose type cannot be found are kept as they
    /// are and written back, so settings of a part that is not loaded are not lost.
    /// </summary>
    public class JSONFileCRUD : ICRUD
    {
        private readonly object sync = new();
        private readonly FileInfo file;
        private readonly Func<string, TypeResolveResult> typeResolver;
        private readonly JsonSerializerOptions options;
        private readonly List<Entry> entries = new();

        public JSONFileCRUD(FileInfo file) : this(file, null)
        {
        }

        /// <param name="typeResolver">
        /// Asked first for each stored type name; it can give the type to use, skip the entry, or
        /// leave the name to the normal lookup.
        /// </param>
        public JSONFileCRUD(FileInfo file, Func<string, TypeResolveResult> typeResolver, params JsonConverter[] converters)
        {
            this.file = file ?? throw new ArgumentNullException(nameof(file));
            this.typeResolver = typeResolver;
            options = new JsonSerializerOptions
            {
                WriteIndented = true,
                ReferenceHandler = ReferenceHandler.IgnoreCycles,
            };
            foreach (var converter in converters ?? Array.Empty<JsonConverter>())
            {
                options.Converters.Add(converter);
            }
        }

        public FileInfo File => file;

        /// <summary>
        /// Reads the file. A missing file gives an empty store; a file that is not a JSON array of
        /// entries throws and leaves the store empty.
        /// </summary>
        public void Load()
        {
            lock (sync)
            {
                entries.Clear();
                file.Refresh();
                if (!file.Exists)
                {
                    return;
                }

                var root = JsonNode.Parse(System.IO.File.ReadAllText(file.FullName)) as JsonArray
                    ?? throw new JsonException($"{file.FullName} does not hold a list of settings.");

                foreach (var node in root.OfType<JsonObject>())
                {
                    var typeName = (string)node["Type"];
                    var value = node["Value"];
                    var result = Resolve(typeName);
                    if (result.IsIgnored)
                    {
                        continue;
                    }

                    object item = null;
                    if (result.Type != null && value != null)
                    {
                        try
                        {
                            item = value.Deserialize(result.Type, options);
                        }
                        catch (Exception e) when (e is JsonException || e is NotSupportedException || e is InvalidOperationException)
                        {
                        }
                    }

                    entries.Add(item != null ? new Entry(item) : new Entry(node.DeepClone()));
                }
            }
        }

        public IEnumerable<object> ReadAll()
        {
            lock (sync)
            {
                return entries.Where(e => e.Item != null).Select(e => e.Item).ToList();
            }
        }

        public void Update(object item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (sync)
            {
                // Serializing first means an object that cannot be written leaves the store as
                // it was.
                var node = JsonSerializer.SerializeToNode(item, item.GetType(), options);
                var index = entries.FindIndex(e => PrimaryKeyAttribute.SameEntry(e.Item, item));
                var entry = new Entry(item) { Written = node };
                if (index < 0)
                {
                    entries.Add(entry);
                }
                else
                {
                    entries[index] = entry;
                }

                Save();
            }
        }

        public void Delete(object item)
        {
            lock (sync)
            {
                entries.RemoveAll(e => PrimaryKeyAttribute.SameEntry(e.Item, item));
                Save();
            }
        }

        public void Save()
        {
            lock (sync)
            {
                var root = new JsonArray();
                foreach (var entry in entries)
                {
                    if (entry.Item == null)
                    {
                        root.Add(entry.Raw.DeepClone());
                        continue;
                    }

                    var value = entry.Written ?? JsonSerializer.SerializeToNode(entry.Item, entry.Item.GetType(), options);
                    entry.Written = null;
                    root.Add(new JsonObject
                    {
                        ["Type"] = TypeName(entry.Item.GetType()),
                        ["Value"] = value,
                    });
                }

                Directory.CreateDirectory(file.DirectoryName);
                System.IO.File.WriteAllText(file.FullName, root.ToJsonString(options));
            }
        }

        private static string TypeName(Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";

        private TypeResolveResult Resolve(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return TypeResolveResult.Continue();
            }

            var result = typeResolver?.Invoke(typeName) ?? TypeResolveResult.Continue();
            if (result.IsIgnored || result.Type != null)
            {
                return result;
            }

            var type = Type.GetType(typeName, false);
            if (type == null)
            {
                var fullName = typeName.Split(',')[0].Trim();
                type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(fullName, false))
                    .FirstOrDefault(t => t != null);
            }

            return TypeResolveResult.Resolved(type);
        }

        /// <summary>
        /// What a type resolver decides for a stored type name.
        /// </summary>
        public sealed class TypeResolveResult
        {
            private TypeResolveResult(Type type, bool isIgnored)
            {
                Type = type;
                IsIgnored = isIgnored;
            }

            public Type Type { get; }

            public bool IsIgnored { get; }

            /// <summary>
            /// The entry is read as this type.
            /// </summary>
            public static TypeResolveResult Resolved(Type type) => new(type, false);

            /// <summary>
            /// The entry is dropped.
            /// </summary>
            public static TypeResolveResult Ignore() => new(null, true);

            /// <summary>
            /// The type is looked up by its name as usual.
            /// </summary>
            public static TypeResolveResult Continue() => new(null, false);
        }

        private sealed class Entry
        {
            public Entry(object item) => Item = item;

            public Entry(JsonNode raw) => Raw = raw;

            public object Item { get; }

            public JsonNode Raw { get; }

            public JsonNode Written { get; set; }
        }
    }
}
