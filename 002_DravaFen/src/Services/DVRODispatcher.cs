/*
 * Runs work on the WPF application dispatcher: directly when already on its thread, otherwise
 * through a blocking Dispatcher.Invoke.
 */
using SoldeNia.WPF.Shared.Dispatch;
using System;
using System.Windows;

namespace DravaFen.Services
{
    public class DVRODispatcher : IDispatcher
    {
        public T Invoke<T>(Func<T> func)
        {
            if (func == null)
            {
                // A null delegate yields default(T) without touching the dispatcher.
                return default;
            }
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                return func();
            }

            // With no Application this generic form throws, while the Action form below simply
            // does nothing.
            return Application.Current != null
                            ? Application.Current.Dispatcher.Invoke(func)
                            : throw new NullReferenceException("Application is null. Are you closed/closing?");
        }

        public void Invoke(Action action)
        {
            if(action == null)
            {
                return;
            }

            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                action();
                return;
            }

            Application.Current?.Dispatcher?.Invoke(action);
        }
    }
}
