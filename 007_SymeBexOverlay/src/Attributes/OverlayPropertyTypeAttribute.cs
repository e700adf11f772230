using SymeBex.Overlay.Enums;
using System;

namespace SymeBex.Overlay.Attributes
{
    /// <summary>
    /// Marks an overlay view model property whose changes are sent to the overlay's item.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OverlayPropertyTypeAttribute : Attribute
    {
        public OverlayPropertyTypeAttribute(OverlayPropertyTypes propertyType)
        {
            PropertyType = propertyType;
        }

        public OverlayPropertyTypes PropertyType { get; }
    }
}
