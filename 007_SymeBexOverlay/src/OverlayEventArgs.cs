/*
 * Event data naming one overlay view model, the property type to change and the new value as a
 * string. OverlayNotificationService builds these with type Text to push rewritten overlay text.
 */
using SymeBex.Overlay.Enums;
using SymeBex.Overlay.ViewModels;
using System;

namespace SymeBex.Overlay
{
    /// <summary>
    /// An argument for changing overlay item properites.
    /// </summary>
    public class OverlayEventArgs:EventArgs
    {
        public OverlayEventArgs(BaseOverlayVM overlay, OverlayPropertyTypes type, string value)
        {
            Overlay = overlay;
            this.Type = type;
            this.Value = value;
        }

        public BaseOverlayVM Overlay { get; }
        public OverlayPropertyTypes Type { get; }
        public string Value { get; }
    }
}
