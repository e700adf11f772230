using System;
using System.Windows.Threading;

namespace SoldeNia.WPF.Shared.Dispatch
{
    /// <summary>
    /// Runs work on the thread of a WPF dispatcher (the application's), at once when already on it.
    /// </summary>
    public class WpfUiDispatcher : IUiDispatcher
    {
        private readonly Dispatcher dispatcher;

        public WpfUiDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public void Invoke(Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
