/*
 * Overlay with no properties of its own that hands a handler to the optional showTrigger callback
 * at construction; that handler calls Show whatever sender and arguments it receives.
 */
using System;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class TitleScreenVM : BaseOverlayVM
    {
        public TitleScreenVM(
            string id,
            ISettingsService settings,
            Action<EventHandler> showTrigger,
            IDispatcher dispatcher)
            : base(
                   id,
                   settings,
                   dispatcher)
        {
            // A null trigger is skipped, leaving the overlay with no show hook.
            if (showTrigger != null)
            {
                showTrigger.Invoke(
                    (
                        s,
                        e) =>
                        {
                            this.Show();
                        });
            }
        }

        /// <summary>
        /// Empty anonymous object, as there are no properties to expose.
        /// </summary>
        public override object GetPropertyObject() => new { };

        private void Show()
        {
        }
    }
}
