using System;

namespace SoldeNia.WPF.Shared.Dispatch
{
    /// <summary>
    /// Runs work on the UI thread. The program registers DravaFen.Services.DVRODispatcher, which
    /// uses the WPF Dispatcher of the application.
    /// </summary>
    public interface IDispatcher
    {
        T Invoke<T>(Func<T> func);

        void Invoke(Action action);
    }
}
