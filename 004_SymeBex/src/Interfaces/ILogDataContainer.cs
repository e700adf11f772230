namespace SymeBex.Interfaces
{
    /// <summary>
    /// Holds several loggable objects and reports when one is added or changes.
    /// </summary>
    public interface ILogDataContainer
    {
        event EventHandler<ILogData> LogAdded;

        event EventHandler<ILogData> LogChanged;

        IEnumerable<ILogData> LogDataContainer { get; }
    }
}
