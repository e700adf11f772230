namespace SoldeNia.WPF.Shared.Dispatch
{
    /// <summary>
    /// Whether the program is on its way out, so late UI work can be skipped.
    /// </summary>
    public interface IAppStateService
    {
        bool IsShuttingDown();
    }
}
