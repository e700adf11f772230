/*
 * Keeps an XML settings document in memory and writes it to one file. Open loads the file or
 * starts an empty root. Find walks a backslash-separated name down the child elements, and for
 * Update it creates the missing ones. The other methods read, change, reorder or remove the
 * element it finds. Each public method holds one lock and calls Save while holding it, which works
 * because the lock is re-entrant. Update saves only when asked, while Remove and the moves always
 * save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// The XML settings file: a root element "SoldeNia" whose child elements are the entries. A
    /// name "A\B" is the element B inside the element A.
    /// </summary>
    public class SubCXDoc : ISettingsService
    {
        /// <summary>
        /// Only used for new documents; a loaded file keeps whatever root it has.
        /// </summary>
        private const string RootName = "SoldeNia";
        private readonly object sync = new();
        /// <summary>
        /// Never null after construction, because Open always ends by setting it.
        /// </summary>
        private XDocument document;

        public SubCXDoc(string fileName, bool overwrite)
        {
            Open(fileName, overwrite);
        }

        public string FileName { get; private set; }

        /// <summary>
        /// Reads the file, or starts an empty document when the file is missing, unreadable or
        /// <paramref name="overwrite"/> is set.
        /// </summary>
        public void Open(string fileName, bool overwrite)
        {
            lock (sync)
            {
                // Backslashes become the platform separator before the path is resolved, so a
                // relative name resolves against the current directory on any system.
                FileName = Path.GetFullPath(fileName.Replace('\\', Path.DirectorySeparatorChar));
                // Cleared first, so a failed load falls through to the empty document below.
                document = null;
                if (!overwrite && File.Exists(FileName))
                {
                    try
                    {
                        // Only malformed XML is caught here, which leaves the document null so
                        // that it is replaced by an empty one, and the next Save writes over the
                        // file.
                        document = XDocument.Load(FileName);
                    }
                    catch (XmlException)
                    {
                    }
                }

                document ??= new XDocument(new XElement(RootName));
            }
        }

        public IEnumerable<XInfo> LoadAll(string root)
        {
            lock (sync)
            {
                // root may name the root itself or any element below it, and the first match in
                // document order is used; the name is matched as written, without the encoding
                // Find applies.
                var parent = document.Root.Name.LocalName == root ? document.Root : document.Root.Descendants(root).FirstOrDefault();
                if (parent == null)
                {
                    return Enumerable.Empty<XInfo>();
                }

                // Only direct children are listed, and an element with children gets a null Value.
                // ToList builds the list inside the lock, so callers get a snapshot.
                return parent.Elements().Select(e => new XInfo
                {
                    Name = XmlConvert.DecodeName(e.Name.LocalName),
                    Value = e.HasElements ? null : e.Value,
                    Attributes = e.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value),
                }).ToList();
            }
        }

        public bool Update(string name, object value, IDictionary<string, string> attributes, bool save)
        {
            lock (sync)
            {
                var element = Find(name, true);
                if (value != null)
                {
                    // A null value leaves the text as it is, so attributes can be changed alone.
                    // The invariant culture writes 1.5 as "1.5" in every locale, and setting Value
                    // replaces any child elements.
                    element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                }

                foreach (var attribute in attributes ?? new Dictionary<string, string>())
                {
                    // A null attribute value removes that attribute.
                    element.SetAttributeValue(attribute.Key, attribute.Value);
                }

                // Reports true without writing when save is false; otherwise it reports the result
                // of Save.
                return !save || Save();
            }
        }

        public bool Remove(string name)
        {
            lock (sync)
            {
                var element = Find(name, false);
                if (element == null)
                {
                    return false;
                }

                element.Remove();
                return Save();
            }
        }

        public bool TryLoad<T>(string name, out T value)
        {
            lock (sync)
            {
                value = default;
                var element = Find(name, false);
                if (element == null)
                {
                    return false;
                }

                try
                {
                    // A nullable type converts through its underlying type, so T = int? with the
                    // text "42" gives 42.
                    var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    value = (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(element.Value);
                    return true;
                }
                catch (Exception e) when (e is FormatException || e is NotSupportedException || e.InnerException is FormatException)
                {
                    // On a failed conversion the value stays default, which is null for a nullable
                    // type.
                    return false;
                }
            }
        }

        /// <summary>
        /// Makes the entry the first of its siblings.
        /// </summary>
        public void MoveToTop(string name) => Move(name, true);

        /// <summary>
        /// Makes the entry the last of its siblings.
        /// </summary>
        public void MoveToBottom(string name) => Move(name, false);

        public bool Save()
        {
            lock (sync)
            {
                try
                {
                    // Creates the folder first, so a file in a new folder can be written.
                    Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                    document.Save(FileName);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        private void Move(string name, bool toTop)
        {
            lock (sync)
            {
                var element = Find(name, false);
                var parent = element?.Parent;
                if (parent == null)
                {
                    return;
                }

                // The element is detached first, so re-adding it moves it instead of copying it.
                element.Remove();
                if (toTop)
                {
                    parent.AddFirst(element);
                }
                else
                {
                    parent.Add(element);
                }

                // The save result is ignored here.
                Save();
            }
        }

        private XElement Find(string name, bool create)
        {
            var element = document.Root;
            // Empty parts are dropped, so "\A\B" finds the same element as "A\B", and an empty
            // name gives the root itself.
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                // Encoding turns a part such as "My Setting" into the valid name
                // "My_x0020_Setting"; LoadAll decodes it back.
                var localName = XmlConvert.EncodeLocalName(part);
                var child = element.Element(localName);
                if (child == null)
                {
                    if (!create)
                    {
                        return null;
                    }

                    child = new XElement(localName);
                    // A created child is added after its existing siblings.
                    element.Add(child);
                }

                element = child;
            }

            return element;
        }
    }
}
