/*
 * Runs delegates on the WPF application's UI dispatcher, and calls them directly when already on
 * that thread to avoid a blocking cross-thread call.
 */
using SoldeNia.WPF.Shared.Dispatch;
using System;
using System.Windows;

namespace SoldeNia.Standard.Helpers
{
    public class AppDispatcher : IDispatcher
    {
        
        public T Invoke<T>(Func<T> func)
        {
            if (func == null)
            {
                // A null delegate returns default(T), for example null or 0, instead of throwing.
                return default;
            }
            
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                return func();
            }
            return Application.Current.Dispatcher.Invoke(func);
        }

        public void Invoke(Action action)
        {
            if (action == null) return;

            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                action();
                return;
            }

            // When there is no current Application, the action is silently skipped.
            Application.Current?.Dispatcher?.Invoke(action);
        }
    }
}
