using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Reads and writes the <see cref="Savable"/> properties of an object in a settings store.
    /// The entry of a property is prefix + (SaveAsName or the property name) + suffix.
    /// </summary>
    public static class SoldeNiaPropertySettings
    {
        /// <summary>
        /// Sets every Savable property that has a stored value which converts to the property's
        /// type; the others keep their values. Properties are set through the dispatcher, since
        /// setting them may update the user interface.
        /// </summary>
        public static Task LoadSettingsAsync(object target, ISettingsService settings, IDispatcher dispatcher, string prefix, string suffix)
        {
            if (target == null || settings == null)
            {
                return Task.CompletedTask;
            }

            foreach (var (property, name) in SavableProperties(target.GetType()))
            {
                if (!settings.TryLoad<string>(prefix + name + suffix, out var text) || !TryConvert(text, property.PropertyType, out var value))
                {
                    continue;
                }

                if (dispatcher != null)
                {
                    dispatcher.Invoke(() => property.SetValue(target, value));
                }
                else
                {
                    property.SetValue(target, value);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes every Savable property of the object and saves the store once.
        /// </summary>
        public static void SaveSettings(object target, ISettingsService settings, string prefix, string suffix)
        {
            if (target == null || settings == null)
            {
                return;
            }

            var properties = SavableProperties(target.GetType()).ToList();
            for (var i = 0; i < properties.Count; i++)
            {
                var (property, name) = properties[i];
                settings.Update(prefix + name + suffix, property.GetValue(target) ?? string.Empty, null, i == properties.Count - 1);
            }
        }

        /// <summary>
        /// The stored name of the property when it is Savable, otherwise null.
        /// </summary>
        public static string SavedName(PropertyInfo property)
        {
            var savable = property?.GetCustomAttributes(true).OfType<Savable>().FirstOrDefault();
            if (savable == null)
            {
                return null;
            }

            return string.IsNullOrEmpty(savable.SaveAsName) ? property.Name : savable.SaveAsName;
        }

        private static System.Collections.Generic.IEnumerable<(PropertyInfo Property, string Name)> SavableProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Select(p => (p, SavedName(p)))
                .Where(p => p.Item2 != null);

        private static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
            {
                value = text;
                return true;
            }

            try
            {
                var converter = TypeDescriptor.GetConverter(target);
                if (!converter.CanConvertFrom(typeof(string)))
                {
                    return false;
                }

                value = converter.ConvertFromInvariantString(text);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is NotSupportedException || e is ArgumentException || e.InnerException is FormatException)
            {
                return false;
            }
        }
    }
}
