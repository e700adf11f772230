using System;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Marks a property whose value is kept in the XML settings of its object, under the
    /// object's <see cref="SettingsID"/> and the property's name (or <see cref="SaveAsName"/>).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class Savable : Attribute
    {
        public Savable()
        {
        }

        public Savable(string saveAsName)
        {
            SaveAsName = saveAsName;
        }

        /// <summary>
        /// The name the value is stored under instead of the property name.
        /// </summary>
        public string SaveAsName { get; set; }
    }
}
