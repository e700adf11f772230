/*
 * Shows the current date and/or time from an ITimeSourceService as overlay text, using savable
 * format strings. A 1 ms timer formats both values on each tick, and Update only writes
 * TextOverlay when a shown part has changed. Update also starts the timer when either part is
 * shown and stops it when neither is.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.TimeSource;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using System;
using System.Collections.Generic;
using System.Timers;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class DateTimeVM : TextVM
    {
        private readonly ITimeSourceService timeSource;
        private string date = string.Empty;
        private string dateFormat = "yyyy/MM/dd";
        private string lastDate = string.Empty;
        private string lastTime = string.Empty;
        private bool showDate = true;
        private bool showTime = true;
        private string time = string.Empty;
        private string timeFormat = "HH:mm:ss";
        private System.Timers.Timer timer;

        public DateTimeVM(string id, ISettingsService settings, IDispatcher dispatcher, ITimeSourceService timeSource, IEnumerable<ICommunicator> communicators = null) : base(id, settings, dispatcher)
        {
            textOverlay = string.Empty;
            // With a 1 ms interval the text follows the clock closely; the change checks in Update
            // keep the text from being rewritten when nothing visible changed.
            timer = new System.Timers.Timer() { Interval = 1, };

            timer.Elapsed += Timer_Tick;
            Update();

            this.timeSource = timeSource;
        }

        [Savable]
        public string DateFormat { get => dateFormat; set => Set(ref dateFormat, value); }

        [Savable]
        public bool ShowDate
        {
            get => showDate;
            set
            {
                Set(ref showDate, value);
                // Clearing both values makes the following Update see a change, so the text is
                // rebuilt at once for the new visibility, and the next tick fills in the current
                // values.
                date = string.Empty;
                time = string.Empty;
                Update();
            }
        }

        [Savable]
        public bool ShowTime
        {
            get => showTime;
            set
            {
                Set(ref showTime, value);
                date = string.Empty;
                time = string.Empty;
                Update();
            }
        }

        [OverlayPropertyType(OverlayPropertyTypes.Text)]
        public string TextOverlay { get => textOverlay; set => Set(ref textOverlay, value); }

        [Savable]
        public string TimeFormat { get => timeFormat; set => Set(ref timeFormat, value); }

        public override void Close()
        {
            timer.Stop();
            timer.Elapsed -= Timer_Tick;
            timer.Dispose();

            base.Close();
        }

        public override object GetPropertyObject()
        {
            return new { TimeFormat, DateFormat, ShowTime, ShowDate };
        }

        public override void Reset()
        {
            ShowDate = true;
            ShowTime = true;
            base.Reset();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // An invalid DateFormat throws here; the exception is swallowed and the last
                // formatted date is kept.
                date = timeSource.Now().ToString(dateFormat);
            }
            catch { }

            try
            {
                time = timeSource.Now().ToString(timeFormat);
            }
            catch { }

            Update();
        }

        private void Update()
        {
            if (!timer.Enabled)
            {
                if (ShowDate || ShowTime)
                {
                    timer.Start();
                }
            }

            if (timer.Enabled && !ShowTime && !ShowDate)
            {
                timer.Stop();
            }

            if (ShowDate && ShowTime)
            {
                if (lastDate == date && lastTime == time)
                {
                    return;
                }

                lastDate = date;
                lastTime = time;
            }
            else if (ShowDate && !ShowTime)
            {
                if (lastDate == date)
                {
                    return;
                }

                lastDate = date;
            }
            else if (!ShowDate && ShowTime)
            {
                if (lastTime == time)
                {
                    return;
                }

                lastTime = time;
            }

            // Parts are joined with a space even when one is hidden, e.g. time only gives "
            // 14:03:22" and neither part gives " ".
            TextOverlay = (ShowDate ? lastDate : string.Empty) + " " + (ShowTime ? lastTime : string.Empty);
        }
    }
}
