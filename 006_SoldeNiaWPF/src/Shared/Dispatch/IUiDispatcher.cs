using System;

namespace SoldeNia.WPF.Shared.Dispatch
{
    /// <summary>
    /// Runs work on the thread of the user interface.
    /// </summary>
    public interface IUiDispatcher
    {
        void Invoke(Action action);
    }
}
