using System;
using System.Reflection;

namespace SymeBex.Overlay
{
    /// <summary>
    /// Reflection helpers for finding the overlay properties that changed.
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// The public property of the object's own type with the given name, or null.
        /// </summary>
        public static PropertyInfo GetProperty(this object obj, string name) => obj.GetType().GetProperty(name);

        /// <summary>
        /// True when the property carries an attribute of type T, inherited ones included.
        /// </summary>
        public static bool ContainsAttribute<T>(this PropertyInfo property) where T : Attribute => property.IsDefined(typeof(T), true);
    }
}
