/*
 * Holds a savable alpha value for an overlay, starting at 100, and Reset puts it back to the value
 * captured when the constructor body ran.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;

namespace SymeBex.Overlay.ViewModels
{
    public class TransparencyVM : BaseOverlayVM
    {
        private readonly int defaultAlpha;
        private int alpha = 100;

        public TransparencyVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            // Captures Alpha as it stands when the constructor body runs, and Reset restores that
            // value.
            defaultAlpha = Alpha;
        }

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Transparency)]
        public int Alpha { get => alpha; set => Set(ref alpha, value); }

        public override object GetPropertyObject()
        {
            return new { Alpha };
        }

        public override void Reset()
        {
            Alpha = defaultAlpha;
        }
    }
}
