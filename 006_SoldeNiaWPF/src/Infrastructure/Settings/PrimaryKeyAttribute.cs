using System;
using System.Linq;
using System.Reflection;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Marks the property that tells stored objects of one type apart. Two objects of the same
    /// type with equal keys are the same entry of a settings store.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
        /// <summary>
        /// The first property of the type that carries this attribute, or null.
        /// </summary>
        internal static PropertyInfo Find(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.IsDefined(typeof(PrimaryKeyAttribute), true));

        /// <summary>
        /// True when both objects are of the same type and, if the type has a primary key, their
        /// keys are equal.
        /// </summary>
        internal static bool SameEntry(object a, object b)
        {
            if (a == null || b == null || a.GetType() != b.GetType())
            {
                return false;
            }

            var key = Find(a.GetType());
            return key == null || Equals(key.GetValue(a), key.GetValue(b));
        }
    }
}
