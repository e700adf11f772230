using System.Diagnostics;

namespace SymeBex
{
    /// <summary>
    /// Measures elapsed time with a Stopwatch and ticks about ten times a second while running, so
    /// Duration read in a Tick handler is exact rather than a count of ticks.
    /// </summary>
    public class PrecisionTimer
    {
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly System.Timers.Timer timer = new System.Timers.Timer(100);

        public PrecisionTimer()
        {
            timer.Elapsed += (s, e) => Tick?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Tick;

        public TimeSpan Duration => stopwatch.Elapsed;

        /// <summary>
        /// Starts from zero.
        /// </summary>
        public void Start()
        {
            stopwatch.Restart();
            timer.Start();
        }

        /// <summary>
        /// Stops ticking; Duration keeps the final value.
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            stopwatch.Stop();
        }
    }
}
