using SoldeNia.Core.Desktop;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Views;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace SymeBex.Overlay.ViewModels
{
    /// <summary>
    /// Base class for Overlays.
    /// </summary>
    public abstract class CommunicationOverlayVM : BaseOverlayVM
    {
        /// <summary>
        /// Base class for Overlays.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="settings"></param>
        /// <param name="dispatcher"></param>
        public CommunicationOverlayVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            // The interval starts at the 5000 ms field default and is changed only through
            // Timeout. Elapsed is raised on a thread-pool thread, so TimeoutTimer_Tick runs off
            // the UI thread.
            timeoutTimer.Elapsed += TimeoutTimer_Tick;
            timeoutTimer.Interval = Timeout;
            Matcher = new MatcherVM(id, settings, dispatcher);
            // Handlers run in subscription order, so the derived handler sees a match before the
            // timeout restarts.
            Matcher.MatchUpdated += Matcher_MatchUpdated;
            Matcher.MatchUpdated += ResetTimeout;
            // Added after the overlay itself, so the Matcher is component index 1.
            Components.Add(Matcher);
        }

        /// <summary>
        /// Event to run when we have new data from the attached <see cref="ICommunicator"/> .
        /// </summary>
        public event EventHandler<string> DataRecieved;

        /// <summary>
        /// Matcher that will be used to match data as it comes in.
        /// </summary>
        public MatcherVM Matcher { get; }

        /// <summary>
        /// Timeout to wait for data before timing out.
        /// </summary>
        [Savable]
        public int Timeout
        {
            get => timeout;
            set
            {
                // The value must be positive, because Timer.Interval throws on zero or less. By
                // then Set has already stored and saved it.
                var change = Set(nameof(Timeout), ref timeout, value);
                if (change)
                    timeoutTimer.Interval = value;
            }
        }

        /// <summary>
        /// Use timeout for this overlay.
        /// </summary>
        [Savable]
        public bool UseTimeout
        {
            get => useTimeout;
            set
            {
                var changed = Set(nameof(UseTimeout), ref useTimeout, value);
                // Turning this on does not start the timer. Only the next ResetTimeout does.
                if(changed && !value)
                {
                    timeoutTimer.Stop();
                }
            }
        }

        /// <inheritdoc />
        public override async Task LoadSettingsAsync()
        {
            await base.LoadSettingsAsync();
        }

        /// <summary>
        /// Invokes the DataRecieved event.
        /// </summary>
        /// <param name="data"></param>
        protected void InvokeDataRecieved(string data) => DataRecieved?.Invoke(this, data);
        /// <summary>
        /// Resets the timeout for this overlay.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ResetTimeout(object sender, string e)
        {
            // Stopping and then starting restarts the countdown from the full interval. Since
            // AutoReset defaults to true, the timer keeps ticking every interval until it is
            // stopped.
            timeoutTimer.Stop();
            if(UseTimeout)
            {
                timeoutTimer.Start();
            }
        }
        /// <summary>
        /// Stops the timeout for this overlay.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void StopTimeout(object sender, string e)
        {
            timeoutTimer.Stop();
        }
        /// <summary>
        /// Method to invoke when match is updated on the <see cref="Matcher"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void Matcher_MatchUpdated(object sender, string e);
        /// <summary>
        /// Method to invoke when the timeout timer ticks - should set the overlay as inactive.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void TimeoutTimer_Tick(object sender, EventArgs e);

        private readonly System.Timers.Timer timeoutTimer = new System.Timers.Timer();
        private int timeout = 5000;
        private bool useTimeout;
    }
}
