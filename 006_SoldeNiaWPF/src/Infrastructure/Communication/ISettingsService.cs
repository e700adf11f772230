using System.Collections.Generic;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A settings store of named values. A name may hold a path whose parts are joined with "\".
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// The entries directly under the element named <paramref name="root"/>.
        /// </summary>
        IEnumerable<XInfo> LoadAll(string root);

        /// <summary>
        /// Sets the value and the attributes of the named entry, creating it when missing. A null
        /// value or null attributes leave what is there. With <paramref name="save"/> the store is
        /// written at once.
        /// </summary>
        bool Update(string name, object value, IDictionary<string, string> attributes, bool save);

        bool Remove(string name);

        bool TryLoad<T>(string name, out T value);
    }
}
