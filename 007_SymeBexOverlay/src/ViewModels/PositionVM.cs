/*
 * Holds an overlay's anchor name and X/Y offsets as savable properties. It remembers the values
 * present at construction so that Reset can restore them through the same setters.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;

namespace SymeBex.Overlay.ViewModels
{
    public class PositionVM : BaseOverlayVM
    {

        private readonly string defaultAnchor;
        private readonly int defaultXOffset, defaultYOffset;

        /// <summary>
        /// Captures whatever anchor and the offsets hold when the constructor body runs; if nothing
        /// has changed them, the defaults are "Top-Left", 0 and 0.
        /// </summary>
        public PositionVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            defaultAnchor = anchor;
            defaultXOffset = xOffset;
            defaultYOffset = yOffset;
        }


        private int xOffset, yOffset;
        private string anchor = "Top-Left";


        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Anchor)]
        public string Anchor
        {
            get => anchor;
            set
            {
                this.Set(ref anchor, value);
            }
        }

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PositionX)]
        public int X
        {
            get => xOffset;
            set
            {
                this.Set(ref xOffset, value);
            }

        }

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.PositionY)]
        public int Y
        {
            get => yOffset;
            set
            {
                this.Set(ref yOffset, value);
            }

        }

        public override object GetPropertyObject()
        {
            // Returns an anonymous object carrying the current values under the names X, Y and
            // Anchor.
            return new { X, Y, Anchor };
        }

        public override void Reset()
        {
            // Assigns through the properties rather than the fields, so each restored value passes
            // through Set like any other change.
            Anchor = defaultAnchor;
            X = defaultXOffset;
            Y = defaultYOffset;
        }


    }
}
