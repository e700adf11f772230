using System.Collections.Generic;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// A store of objects of any type. An entry is known by its type and its primary key (the
    /// property marked <see cref="PrimaryKeyAttribute"/>).
    /// </summary>
    public interface ICRUD
    {
        /// <summary>
        /// Reads the store from where it is kept, replacing what is held.
        /// </summary>
        void Load();

        IEnumerable<object> ReadAll();

        /// <summary>
        /// Replaces the entry with the same type and key, or adds the object when there is none,
        /// and writes the store.
        /// </summary>
        void Update(object item);

        /// <summary>
        /// Removes the entry with the same type and key and writes the store.
        /// </summary>
        void Delete(object item);

        void Save();
    }
}
