/*
 * Text overlay whose text follows a recording timer: it subscribes to RecordingDurationChanged in
 * the constructor, writes each duration as hh:mm:ss, and unsubscribes in Close.
 */
using System;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Interfaces;
using SymeBex.Overlay.Attributes;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class RecordingTimerVM : TextVM
    {
        private readonly IRecordingTimer timer;

        public RecordingTimerVM(string id, ISettingsService settings, IRecordingTimer timer, IDispatcher dispatcher)
            : base(id, settings, dispatcher)
        {
            this.textOverlay = "00:00:00";
            this.timer = timer;
            timer.RecordingDurationChanged += this.Timer_RecordingSecondsUpdated;
        }

        /// <summary>
        /// Declares its own TextOverlay over the inherited field, without the Savable attribute the
        /// base property carries.
        /// </summary>
        [OverlayPropertyType(Enums.OverlayPropertyTypes.Text)]
        public string TextOverlay
        {
            get => this.textOverlay;
            set => this.Set(
                "TextOverlay",
                ref this.textOverlay,
                value);
        }

        public override void Close()
        {
            this.timer.RecordingDurationChanged -= this.Timer_RecordingSecondsUpdated;
            base.Close();
        }

        private void Timer_RecordingSecondsUpdated(object sender, TimeSpan e)
        {
            // The hh specifier shows only the hours part, so 1:02:03 gives "01:02:03" and 25 hours
            // gives "01:00:00".
            this.TextOverlay = e.ToString(@"hh\:mm\:ss");
        }
    }
}
